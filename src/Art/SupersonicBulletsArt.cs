/*
 * Animates a bullet fired along a zigzag. Build creates every image once, and Animate places or
 * hides each of them from the loop time t. Three rings open at the muzzle in a stagger, the bullet
 * follows PathAt and turns to face along it, six trail dots sample the same path a little behind
 * it, and the enemy recoils as the flight ends.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Sonic boom rings burst at the muzzle. The bullet then crosses the arena on a
    /// bent path, trailing motion-blur dots, and jolts the enemy on impact.
    /// </summary>
    public class SupersonicBulletsArt : CardArtAnimation
    {
        private const int Booms = 3;
        private const int Trail = 6;
        /// <summary>
        /// The shot leaves at 0.3 s and takes 0.35 s, so it arrives at 0.65 s, which is exactly
        /// when the hit phase below starts.
        /// </summary>
        private const float FireAt = 0.3f;
        private const float Flight = 0.35f;
        private const float Floor = 0.18f;
        private const float Ceiling = 0.82f;
        private readonly Image[] _booms = new Image[Booms];
        private readonly Image[] _trail = new Image[Trail];
        private Image _floor;
        private Image _ceiling;
        private Image _player;
        private Image _enemy;
        private Image _bullet;
        private Image _spark;

        private static readonly Vector2 Me = new Vector2(0.15f, 0.50f);
        private static readonly Vector2 Enemy = new Vector2(0.85f, 0.42f);
        private static readonly Color Streak = new Color(0.85f, 0.95f, 1.00f);

        protected override float Loop => 1.75f;

        /// <summary>Three straight legs: from the muzzle down, up across the middle, then into the enemy.</summary>
        private static Vector2 PathAt(float k)
        {
            // k * 3 picks the leg. For example, k = 0.5 falls in the second leg at local 0.5,
            // halfway from b to c, which is (0.475, 0.5); k = 1 returns d, the enemy.
            Vector2 a = Me + new Vector2(0.06f, 0f);
            Vector2 b = new Vector2(0.35f, 0.20f);
            Vector2 c = new Vector2(0.60f, 0.80f);
            Vector2 d = Enemy;
            if (k < 1f / 3f)
            {
                return Vector2.Lerp(a, b, k * 3f);
            }
            if (k < 2f / 3f)
            {
                return Vector2.Lerp(b, c, k * 3f - 1f);
            }

            return Vector2.Lerp(c, d, k * 3f - 2f);
        }

        protected override void Build()
        {
            _floor = Piece("square", new Color(0.30f, 0.30f, 0.35f));
            _ceiling = Piece("square", new Color(0.30f, 0.30f, 0.35f));
            _player = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            for (int i = 0; i < Booms; i++)
            {
                _booms[i] = Piece("ring", Streak);
            }

            for (int i = 0; i < Trail; i++)
            {
                _trail[i] = Piece("disc", Streak);
            }

            _bullet = Piece("bullet", Color.white);
            _spark = Piece("spark", Color.white);
        }

        protected override void Animate(float t)
        {
            PlaceBox(_floor, new Vector2(0.5f, 0.15f), new Vector2(1.2f, 0.05f), 0f, 1f);
            PlaceBox(_ceiling, new Vector2(0.5f, 0.85f), new Vector2(1.2f, 0.05f), 0f, 1f);
            Place(_player, Me, 0.18f, 0f, 1f, 1f, 1f);
            for (int i = 0; i < Booms; i++)
            {
                // Ring i starts 0.05 s after the previous one and lasts 0.40 s. The square root
                // makes it widen fast at first: f = 0.25 already gives w = 0.15.
                float f = Phase(t, FireAt + (i * 0.05f), 0.40f);
                if (f > 0f && f < 1f)
                {
                    float w = 0.06f + (0.18f * Mathf.Sqrt(f));
                    PlaceBox(_booms[i], Me + new Vector2(0.08f + (0.05f * f), -0.02f * f), new Vector2(w * 0.45f / Aspect, w), -20f, 0.6f * (1f - f));
                }
                else
                {
                    Hide(_booms[i]);
                }
            }

            float fly = Phase(t, FireAt, Flight);
            bool flying = fly > 0f && fly < 1f;
            if (flying)
            {
                Vector2 pos = PathAt(fly);
                // Heading comes from a point 0.02 further along, capped at 1 so PathAt stays in
                // range. Scaling the x delta by Aspect makes the angle match the drawn slope.
                Vector2 next = PathAt(Mathf.Min(1f, fly + 0.02f));
                float ang = Mathf.Atan2(next.y - pos.y, (next.x - pos.x) * Aspect) * Mathf.Rad2Deg;
                Place(_bullet, pos, 0.05f, ang, 1f, 2f, 1f);
            }
            else
            {
                Hide(_bullet);
            }

            for (int i = 0; i < Trail; i++)
            {
                // Dot i lags by (i + 1) * 0.035 of the path and dims with distance, from 6/7 for
                // dot 0 to 1/7 for dot 5. Dots stay after the bullet lands and fade over the 0.25
                // s hit.
                float d = fly - ((i + 1) * 0.035f);
                float fade = flying || fly >= 1f ? (1f - ((i + 1) / 7f)) * (1f - Phase(t, 0.65f, 0.25f)) : 0f;
                if (d > 0f && fade > 0f)
                {
                    Place(_trail[i], PathAt(d), 0.035f * (1f - (i / 6f)), 0f, 0.7f * fade, 1f, 1f);
                }
                else
                {
                    Hide(_trail[i]);
                }
            }

            // The enemy slides right by 0.04 * sin(pi * hit), peaking halfway through the 0.3 s
            // hit, while the spark doubles in size, turns 90 degrees and fades as the shake
            // decays.
            float hit = Phase(t, 0.65f, 0.3f);
            Place(_enemy, Enemy + new Vector2(0.04f * Mathf.Sin(hit * Mathf.PI), 0f), 0.18f, 0f, 1f, 1f, 1f);
            if (hit > 0f && hit < 1f)
            {
                Place(_spark, Enemy, 0.12f * (1f + hit), hit * 90f, 1f - hit, 1f, 1f);
                Shake(0.012f * (1f - hit));
            }
            else
            {
                Hide(_spark);
            }
        }
    }
}
