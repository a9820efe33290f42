/*
 * Loops two volleys on a 2.2 s cycle, each volley two yellow bullets fired Gap apart, flying from
 * the player through a low midpoint to the enemy. A single pass over the four bullet slots places
 * each bullet and also gathers three scene-wide values: shade while a volley is firing, hit just
 * after any landing, and whether the one shared spark was used. Those values then drive the
 * player's recoil and the enemy's flash and flinch after the loop. The spark is hidden only when
 * no bullet claimed it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    // Two volleys of paired yellow bullets fly from the player to the enemy,
    // sparking as they pass the middle of the ground.
    public class LittleSisterArt : CardArtAnimation
    {
        private static readonly Vector2 Me = new Vector2(0.14f, 0.32f);
        private static readonly Vector2 Enemy = new Vector2(0.84f, 0.32f);
        private static readonly Color Yellow = new Color(1f, 0.85f, 0.25f);
        /// <summary>
        /// Start time of each volley. Its length also sizes the bullet array, at two bullets per
        /// entry.
        /// </summary>
        private static readonly float[] ShotTimes = { 0.2f, 1.1f };
        private const float Floor = 0.2f;
        private const float Flight = 0.5f;
        private const float Gap = 0.08f; // the second shot chases the first

        private Image _ground;
        private Image _player;
        private Image _enemy;
        private Image _spark;
        private Image[] _bullets;

        protected override float Loop => 2.2f;

        protected override void Build()
        {
            _ground = Piece("ground");
            // Bullet s·2 + shot belongs to volley s, so the slots are 0–1 for the first volley and
            // 2–3 for the second.
            _bullets = new Image[ShotTimes.Length * 2];
            for (var i = 0; i < _bullets.Length; i++) _bullets[i] = Piece("bullet", Yellow);
            _player = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            _spark = Piece("spark", Yellow);
        }

        protected override void Animate(float t)
        {
            // Centred at Floor/2 with height Floor, so the ground spans y = 0 to Floor.
            PlaceBox(_ground, new Vector2(0.5f, Floor / 2f), new Vector2(Aspect * 1.1f, Floor));

            // Aimed at the bodies, so both bullets head for the middle of each.
            var me = Shift(Me, new Vector2(0.12f, 0.06f));
            var them = Shift(Enemy, new Vector2(-0.09f, 0.02f));
            // Halfway across, but fixed at y = 0.22, so each path bends down through this point
            // before reaching the enemy.
            var mid = new Vector2(Mathf.Lerp(me.x, them.x, 0.5f), 0.22f);

            var hit = 0f;
            var shade = 0f;
            var sparked = false;
            for (var s = 0; s < ShotTimes.Length; s++)
            {
                for (var shot = 0; shot < 2; shot++) // back to back, on the same lane
                {
                    // The four shots fire at 0.2, 0.28, 1.1 and 1.18 s, and with Flight 0.5 they
                    // land at 0.7, 0.78, 1.6 and 1.68 s.
                    var time = ShotTimes[s] + shot * Gap;
                    var bullet = _bullets[s * 2 + shot];
                    var flight = Phase(t, time, Flight);
                    // Each shot sets shade for its first Gap seconds, so the player recoils from
                    // 0.2 to 0.36 s in the first volley.
                    if (t >= time && t < time + Gap) shade = 1f;
                    if (flight <= 0f || flight >= 1f)
                    {
                        Hide(bullet);
                    }
                    else
                    {
                        // Out to the midpoint, then on to the enemy.
                        var pos = flight < 0.5f
                            ? Vector2.Lerp(me, mid, flight * 2f)
                            : Vector2.Lerp(mid, them, (flight - 0.5f) * 2f);
                        // The lead bullet of each pair is drawn larger than its chaser.
                        var size = shot == 0 ? 0.055f : 0.042f;
                        Place(bullet, pos, size);
                        // The spark fades over flight 0.5–0.62 at the midpoint. The sparked flag
                        // means only the first bullet in this order that qualifies places it.
                        if (!sparked && flight > 0.5f && flight < 0.62f)
                        {
                            Place(_spark, mid, 0.1f, 0f, 1f - (flight - 0.5f) / 0.12f);
                            sparked = true;
                        }
                    }

                    var sinceLanding = t - (time + Flight);
                    // Fades linearly over 0.12 s after landing, giving 0.5 at 0.06 s; Max keeps
                    // the strongest value when two landings overlap.
                    if (sinceLanding >= 0f && sinceLanding < 0.12f) hit = Mathf.Max(hit, 1f - sinceLanding / 0.12f);
                }
            }
            if (!sparked) Hide(_spark);

            // While a volley is firing, the player shifts 0.01 left and tilts −4 degrees.
            Place(_player, Shift(Me, new Vector2(-0.01f * shade, 0f)), 0.22f, shade * -4f);
            Tint(_enemy, Color.Lerp(EnemyColor, Color.white, 0.5f * hit));
            // The enemy is pushed right and tilted by up to −6 degrees, in step with its white
            // flash.
            Place(_enemy, Shift(Enemy, new Vector2(0.02f * hit, 0f)), 0.22f, -6f * hit);
        }
    }
}
