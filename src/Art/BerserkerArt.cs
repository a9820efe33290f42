using LanroRex.Cards;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// BERSERKER: every enemy bullet that lands fills a counter pip; the
    /// player's sparks grow and quicken with the counter, and the player's
    /// shots fly back at the enemy faster as it fills.
    /// </summary>
    public class BerserkerArt : CardArtAnimation
    {
        /// <summary>
        /// Their bullets come every Gap seconds for Hits rounds. The last round ends at 2.0s, and
        /// the counter stays full for the rest of the 3.4s loop.
        /// </summary>
        private const int Hits = 5;
        private const float Gap = 0.40f;

        private static readonly Color Rage = new Color(1f, 0.2f, 0.15f);
        private static readonly Vector2 Me = new Vector2(0.28f, 0.32f);
        private static readonly Vector2 Enemy = new Vector2(0.8f, 0.32f);

        protected override float Loop => 3.4f;

        private Image _me, _enemy, _hitBullet, _flash;
        private readonly Image[] _pips = new Image[Hits], _sparks = new Image[6], _shots = new Image[4];

        protected override void Build()
        {
            _flash = Piece("orb", Rage);
            _me = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            _hitBullet = Piece("bullet", EnemyColor);

            for (int i = 0; i < _sparks.Length; i++) _sparks[i] = Piece("spark", Rage);
            for (int i = 0; i < _shots.Length; i++) _shots[i] = Piece("bullet", PlayerColor);
            for (int i = 0; i < _pips.Length; i++) _pips[i] = Piece("disc", Rage);
        }

        protected override void Animate(float t)
        {
            Place(_enemy, Enemy, 0.24f, 0f);
            // Capped at Hits, so after 2.0s no bullet flies and no roar plays.
            int b = Mathf.Min(Hits, Mathf.FloorToInt(t / Gap));
            float bt = t - b * Gap;
            // Ticks up 0.25s into each round, as the bullet lands. t = 0.24 gives 0 and t = 0.25
            // gives 1.
            int counter = Mathf.Min(Hits, Mathf.FloorToInt((t + Gap - 0.25f) / Gap));

            // One hit of theirs does land - the roar and the shake
            bool roar = b < Hits && bt > 0.25f && bt < 0.35f;
            Place(_me, Shift(Me, new Vector2(roar ? -0.02f : 0f, 0f)), 0.24f);
            if (roar) Place(_flash, Me, 0.38f, 0f, 0.5f);
            else Hide(_flash);

            // Their bullet meets the counter
            float host = Phase(bt, 0f, 0.25f);
            // The bullet flies during the first 0.25s of each round and is hidden at both ends.
            if (b < Hits && host > 0f && host < 1f)
                Place(_hitBullet, Vector2.Lerp(Shift(Enemy, new Vector2(-0.12f, 0f)), Shift(Me, new Vector2(0.1f, 0f)), host), 0.055f, 180f);
            else Hide(_hitBullet);

            // The counter, filling round by round
            for (int i = 0; i < _pips.Length; i++)
            {
                if (i < counter)
                    Place(_pips[i], Shift(Me, new Vector2(-0.16f + i * 0.08f, 0.21f)), 0.045f);
                else Hide(_pips[i]);
            }

            // The player's sparks - bigger and faster with the counter
            for (int i = 0; i < _sparks.Length; i++)
            {
                if (counter == 0)
                {
                    Hide(_sparks[i]);
                    continue;
                }

                // 0.95 cycles per second at one hit, rising to 2.35 at five.
                float speed = 0.6f + 0.35f * counter;
                // i / _sparks.Length spaces the sparks evenly along the rise, and they fade as
                // they climb.
                float phase = Mathf.Repeat(t * speed + (float)i / _sparks.Length, 1f);
                Vector2 at = Shift(Me, new Vector2(-0.1f + 0.2f * Hash(i), -0.08f + 0.3f * phase));
                Place(_sparks[i], at, 0.04f + 0.006f * counter, t * 300f, 1f - phase);
            }

            // The player gets back what it is owed, one shot at a time
            float rate = 0.4f + 0.5f * counter;
            for (int i = 0; i < _shots.Length; i++)
            {
                float p = Mathf.Repeat(t * rate * 0.8f + (float)i / _shots.Length, 1f);
                // Each shot is hidden for the last 10% of its trip, so it vanishes before wrapping
                // back to the muzzle.
                if (counter > 0 && p < 0.9f)
                    Place(_shots[i], Vector2.Lerp(Shift(Me, new Vector2(0.1f, 0.03f)), Shift(Enemy, new Vector2(-0.1f, 0.03f)), p), 0.045f);
                else Hide(_shots[i]);
            }
        }
    }
}
