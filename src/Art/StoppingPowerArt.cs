/*
 * Loops a standing player's shot that slows a running enemy. Run gives the distance the enemy has
 * covered by a given time, with a slow stretch that starts when the bullet lands. Animate uses Run
 * both to place the enemy and to aim the bullet at where the enemy will be on impact. While
 * slowed, the enemy is tinted icy with a fading chill and a spark; otherwise speed lines trail it.
 */
using UnityEngine;

namespace LanroRex.Art
{
    public class StoppingPowerArt : CardArtAnimation
    {
        private static readonly Vector2 Me = new(0.14f, 0.58f);
        private static readonly Color Ice = new(0.7f, 0.9f, 1f);

        private const float Size = 0.24f;
        private const float Shot = 0.45f;
        private const float Flight = 0.2f;
        private const float SlowTime = 0.9f;

        protected override float Loop => 2.6f;

        private UnityEngine.UI.Image _me;
        private UnityEngine.UI.Image _enemy;
        private UnityEngine.UI.Image _bullet;
        private UnityEngine.UI.Image _spark;
        private UnityEngine.UI.Image _chill;
        private UnityEngine.UI.Image _line1;
        private UnityEngine.UI.Image _line2;

        protected override void Build()
        {
            _chill = Piece("orb", Ice);
            _line1 = Piece("square", Color.white);
            _line2 = Piece("square", Color.white);
            _me = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            _bullet = Piece("bullet", new Color(1f, 0.9f, 0.4f));
            _spark = Piece("spark", Ice);
        }

        /// <summary>
        /// Covers 0.33 per second, except for SlowTime seconds after fast (0.65 s), when speed
        /// drops to 35%. Run(0.65) = 0.2145 and Run(1.55) = 0.33 * (0.65 + 0.315), about 0.318.
        /// fast must equal Shot + Flight for the slowdown to begin on impact.
        /// </summary>
        private static float Run(float t)
        {
            const float fast = 0.65f;
            float quick = Mathf.Min(t, fast);
            float slow = Mathf.Clamp(t - fast, 0f, SlowTime);
            float rest = Mathf.Max(0f, t - fast - SlowTime);
            return 0.33f * (quick + 0.35f * slow + rest);
        }

        protected override void Animate(float t)
        {
            Place(_me, Me, Size);

            float race = 0.3f + Run(t);
            Vector2 at = new(race, 0.32f + 0.02f * Mathf.Abs(Mathf.Sin(t * 14f)));
            Place(_enemy, at, Size);

            // Impact time, 0.65 s. The bullet aims at the enemy's x at that moment, so the two
            // meet.
            float shot = Shot + Flight;
            float fly = Phase(t, Shot, Flight);
            if (fly > 0f && fly < 1f)
            {
                Vector2 to = new(0.3f + Run(shot), 0.34f);
                Place(_bullet, Vector2.Lerp(Shift(Me, new Vector2(0.1f, -0.02f)), to, fly), 0.05f, -25f);
            }
            else
                Hide(_bullet);

            // The tint fades from Ice back to EnemyColor over the same window in which Run is
            // slow.
            float frozen = Phase(t, shot, SlowTime);
            bool held = frozen > 0f && frozen < 1f;
            Tint(_enemy, held ? Color.Lerp(Ice, EnemyColor, frozen) : EnemyColor);
            if (held)
            {
                Place(_chill, at, Size * 1.5f, 0f, 0.5f * (1f - frozen));
                // The spark spins at 300 degrees per second and shrinks with the chill.
                Place(_spark, Shift(at, new Vector2(-0.08f, 0.02f)), 0.1f * (1f - frozen), t * 300f);
                Hide(_line1);
                Hide(_line2);
            }
            else
            {
                Hide(_chill);
                Hide(_spark);
                // Speed lines sit behind the enemy only while it runs at full speed.
                PlaceBox(_line1, Shift(at, new Vector2(-0.2f, 0.04f)), new Vector2(0.1f, 0.012f), 0f, 0.6f);
                PlaceBox(_line2, Shift(at, new Vector2(-0.24f, -0.04f)), new Vector2(0.08f, 0.012f), 0f, 0.5f);
            }
        }
    }
}
