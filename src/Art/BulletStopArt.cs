/*
 * Animates four enemy bullets that fly in one after another, freeze in a column in front of the
 * player, then reverse onto the enemy. Each frame, every bullet's state is chosen from two clocks.
 * One is its own flight phase, staggered by Every. The other is the shared release phase flip,
 * which starts only after the last bullet has stopped and held. The enemy's recoil and spark
 * follow the release.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>Bullet Stop + Reverse Teleport: four bullets halt in front of the player,
    /// gleaming green, then turn back on the enemy.</summary>
    public class BulletStopArt : CardArtAnimation
    {
        private const int Bullets = 4;

        private const float Every = 0.15f;
        private const float Travel = 0.25f;
        private const float Start = 0.10f;
        private const float Hold = 0.6f, Back = 0.25f;
        /// <summary>
        /// 0.10 + 3·0.15 + 0.25 + 0.6 = 1.40: the last bullet lands at 0.80 and then everything
        /// holds for 0.6. The loop is then 1.40 + 0.25 + 0.7 = 2.35.
        /// </summary>
        private static float ReleaseAt => Start + (Bullets - 1) * Every + Travel + Hold;
        protected override float Loop => ReleaseAt + Back + 0.7f;
        private static readonly Vector2 Me = new Vector2(0.30f, 0.40f);
        private static readonly Vector2 Enemy = new Vector2(0.85f, 0.40f);
        private static readonly Color Green = new Color(0.25f, 1f, 0.45f);

        private Image _glow, _player, _enemy, _spark;
        private readonly Image[] _bullets = new Image[Bullets];

        /// <summary>
        /// Each bullet stops 0.025 further right than the one before.
        /// </summary>
        private static float StopX(int i) => Me.x + 0.12f + 0.025f * i;
        /// <summary>
        /// The offsets are centred on the player's height: for four bullets, i - 1.5 gives -0.105,
        /// -0.035, 0.035 and 0.105.
        /// </summary>
        private static float StopY(int i) => Me.y + 0.07f * (i - (Bullets - 1) / 2f);

        protected override void Build()
        {
            _glow = Piece("orb", Green);
            _player = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            for (int i = 0; i < Bullets; i++) _bullets[i] = Piece("bullet", EnemyColor);
            _spark = Piece("spark", Color.white);
        }

        protected override void Animate(float t)
        {
            // The glow flickers from the first bullet's arrival at 0.35 until the release.
            if (t >= Start + Travel && t < ReleaseAt)
                Place(_glow, Me + new Vector2(0.05f, 0f), 0.42f, 0f,
                    0.15f + 0.08f * Mathf.Sin(t * 50f), 1f, 1f);
            else Hide(_glow);

            Place(_player, Me, 0.22f, 0f, 1f, 1f, 1f);

            float flip = Phase(t, ReleaseAt, Back);
            for (int i = 0; i < Bullets; i++)
            {
                float start = Start + i * Every;
                float fly = Phase(t, start, Travel);
                var at = new Vector2(StopX(i), StopY(i));

                // A bullet is hidden before it is fired and after it has reached the enemy. The
                // flip check comes before the flight check, so once released a bullet is only
                // drawn on its way back.
                if (fly <= 0f || flip >= 1f)
                {
                    Hide(_bullets[i]);
                    continue;
                }
                if (flip > 0f)
                {
                    // Turned around: back out at the foe.
                    Tint(_bullets[i], Green);
                    Place(_bullets[i], Vector2.Lerp(at, Enemy, flip), 0.06f, 0f, 1f, 1.5f, 1f);
                    continue;
                }
                if (fly < 1f)
                {
                    Tint(_bullets[i], EnemyColor);
                    // Bullets enter from x = 1.05, past the card's right edge, at their stop
                    // height, turned 180 degrees to point left.
                    Place(_bullets[i], Vector2.Lerp(new Vector2(1.05f, at.y), at, fly),
                        0.06f, 180f, 1f, 1.5f, 1f);
                    continue;
                }
                // Stopped, gleaming in place.
                float jit = 0.004f;
                var shake = new Vector2(
                    Mathf.Sin(t * 70 + i * 2), Mathf.Cos(t * 90 + i)) * jit;
                // Multiplying the phase by 0.5 caps the tint halfway between the enemy colour and
                // green, reached 0.3 after the bullet stops. Full green comes only on the way
                // back.
                Tint(_bullets[i], Color.Lerp(EnemyColor, Green,
                    Phase(t, start + Travel, 0.30f) * 0.5f));
                Place(_bullets[i], at + shake, 0.06f, 180f, 1f, 1.5f, 1f);
            }

            // After the bullets arrive, the enemy is pushed back by up to 0.08 and returns over
            // 0.4.
            float hit = Phase(t, ReleaseAt + Back, 0.4f);
            Place(_enemy, Enemy + new Vector2(0.08f * Mathf.Sin(hit * Mathf.PI), 0f),
                0.22f, 0f, 1f, 1f, 1f);
            if (hit > 0f && hit < 1f)
            {
                Place(_spark, Enemy, 0.14f * (1f + hit), hit * 90f, 1f - hit, 1f, 1f);
                Shake(0.015f * (1f - hit));
            }
            else Hide(_spark);
        }
    }
}
