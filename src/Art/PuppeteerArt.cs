/*
 * Animates a player vanishing in smoke and returning as four copies, one of which the enemy
 * shoots. That copy bursts in a purple ring and the enemy is left wobbling. Every piece is
 * positioned from t alone using fixed moments: smoke at 0.3 s and 0.9 s, the shot at 1.5 s, and
 * the ring at 1.75 s. Target is the index into both Offsets and _copies, and the bullet, ring and
 * hidden copy all depend on it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    public class PuppeteerArt : CardArtAnimation
    {
        private static readonly Vector2 Center = new Vector2(0.38f, 0.42f);
        private static readonly Vector2 Enemy = new Vector2(0.86f, 0.42f);
        private static readonly float[] Offsets = { -0.24f, -0.08f, 0.08f, 0.24f };
        private static readonly Color Purple = new Color(0.7f, 0.3f, 1f);

        private const float VanishAt = 0.3f, AppearAt = 0.9f, ShotAt = 1.5f;
        private const float Shot = 0.25f, Blast = 0.5f;
        /// <summary>
        /// Index 3 is the copy at offset 0.24, the one nearest the enemy.
        /// </summary>
        private const int Target = 3;

        private readonly Image[] _copies = new Image[4];
        private Image _smoke, _smoke2, _enemy, _bullet, _ring, _dizzy;
        protected override float Loop => 3.45f;

        protected override void Build()
        {
            for (var i = 0; i < _copies.Length; i++) _copies[i] = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            _bullet = Piece("bullet", new Color(1f, 0.7f, 0.3f));
            _smoke = Piece("smoke", new Color(0.8f, 0.8f, 0.85f));
            _smoke2 = Piece("smoke", new Color(0.8f, 0.8f, 0.85f));
            _ring = Piece("ring", Purple);
            _dizzy = Piece("twinkle", Purple);
        }

        /// <summary>
        /// Each puff lasts 0.45 s. Its size grows from Shot to twice Shot (0.25 to 0.5) while its
        /// last argument falls from 0.8 to 0.
        /// </summary>
        private void Puff(Image smoke, float t, float at, Vector2 where)
        {
            var k = Phase(t, at, 0.45f);
            if (k > 0f && k < 1f) Place(smoke, where, Shot + Shot * k, k * 40f, 0.8f * (1f - k));
            else Hide(smoke);
        }

        protected override void Animate(float t)
        {
            Puff(_smoke, t, VanishAt, Center);
            Puff(_smoke2, t, AppearAt, Center);

            // One of them vanishes… and four copies appear in its place.
            for (var i = 0; i < _copies.Length; i++)
            {
                var at = new Vector2(Center.x + Offsets[i], Center.y);
                if (t < VanishAt)
                {
                    // Before the vanish only copy 1 is shown, and it is placed at Center rather
                    // than at its own offset.
                    if (i == 1) Place(_copies[i], Center, 0.17f, 0f, 1f, 1f);
                    else Hide(_copies[i]);
                }
                else if (t < AppearAt)
                    Hide(_copies[i]);
                else
                {
                    // Copies spring in 0.05 s apart, so copy 3 starts at 0.95 s.
                    var k = Spring(Phase(t, AppearAt + i * 0.05f, 0.35f));
                    // The shot copy disappears at 1.75 s, when the bullet reaches it.
                    if (i == Target && t >= ShotAt + Shot)
                        Hide(_copies[i]);
                    else
                        Place(_copies[i], at + new Vector2(0f, 0.01f * Mathf.Sin(t * 6f + i)),
                              0.17f * k);
                }
            }

            // The shot goes through the fake.
            var to = new Vector2(Center.x + Offsets[Target], Center.y);
            var b = Phase(t, ShotAt, Shot);
            if (b > 0f && b < 1f)
                Place(_bullet, Vector2.Lerp(Enemy - new Vector2(0.07f, 0f), to, b), 0.045f, 180f, 1f, 2f);
            else Hide(_bullet);

            var blast = Phase(t, ShotAt + Shot, Blast);
            if (blast > 0f && blast < 1f)
            {
                // The square root makes the ring expand quickly at first and then slow down.
                Place(_ring, to, 0.1f + 0.8f * Mathf.Sqrt(blast), 0f, 1f - blast);
                Shake(0.01f * (1f - blast));
            }
            else Hide(_ring);

            // The enemy reels, dizzy.
            var fell = t >= ShotAt + Shot + 0.3f;
            var wobble = fell ? 8f * Mathf.Sin(t * 14f) : 0f;
            Place(_enemy, Enemy, 0.17f, wobble);
            if (fell)
                Place(_dizzy, Enemy + new Vector2(0f, 0.15f), 0.07f, t * 200f, AppearAt);
            else Hide(_dizzy);
        }
    }
}
