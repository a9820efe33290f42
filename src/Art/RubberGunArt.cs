/*
 * Animates the Rubber Gun card over a 2.3-second loop. After 0.3 s a bullet leaves the player and
 * crosses to the enemy in 1.1 s, moving steadily in x while TriangleY zigzags it between ceiling
 * and floor. Each of the four wall hits squashes the bullet and flashes a spark at the touch
 * point, and the enemy flexes during the first 0.2 s after arrival. Animate and TriangleY split
 * the travel into the same five legs, so the spark and the bullet meet at each bounce.
 */
using LanroRex.Cards;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Rubber Gun: a yellow bullet bounces between the ceiling and the floor on its way
    /// to the enemy.
    /// </summary>
    public class RubberGunArt : CardArtAnimation
    {
        private static readonly Vector2 Left = new Vector2(0.12f, 0.5f);

        private static readonly Vector2 Right = new Vector2(0.88f, 0.5f);

        private static readonly Color Rubber = new Color(1f, 0.85f, 0.25f);

        /// <summary>
        /// Top and Bottom are the wall lines; the walls and the bullet's turning heights are offset
        /// from them.
        /// </summary>
        private const float Top = 0.82f;

        private const float Bottom = 0.18f;

        private const float WallThickness = 0.05f;

        private const float PlayerSize = 0.2f;

        private const float ShootAt = 0.3f;

        private const float Travel = 1.1f;

        /// <summary>
        /// Also sets how deep the bullet squashes on each bounce.
        /// </summary>
        private const float HitTime = 0.4f;

        /// <summary>
        /// Four bounces give five legs: up from the middle, three full crossings, and down to the
        /// middle at the enemy.
        /// </summary>
        private const int Bounces = 4;

        private Image _ceiling;

        private Image _floor;

        private Image _left;

        private Image _right;

        private Image _bullet;

        private Image _spark;

        protected override float Loop => ShootAt + Travel + HitTime + 0.5f;


        protected override void Build()
        {
            _ceiling = Piece("square", new Color(0.35f, 0.35f, 0.4f));
            _floor = Piece("square", new Color(0.35f, 0.35f, 0.4f));
            _left = Piece("player", PlayerColor);
            _right = Piece("player", EnemyColor);
            _bullet = Piece("bullet", Rubber);
            _spark = Piece("spark", Rubber);
        }


        protected override void Animate(float t)
        {
            // the walls sit a whisker outside the shot's path so the blob stops against them
            // instead of visibly clipping through
            float off = 0.025f;
            PlaceBox(_ceiling, new Vector2(0.5f, Top + off), new Vector2(2f, WallThickness), 0f);
            PlaceBox(_floor, new Vector2(0.5f, Bottom - off), new Vector2(2f, WallThickness), 0f);

            Place(_left, Left, PlayerSize, 0f);

            // the enemy flexes a little when the ball arrives
            float travel = Phase(t, ShootAt, Travel);
            float hit = Phase(t, ShootAt + Travel, HitTime);
            // Traces half a sine over the first half of HitTime, 0.2 s, then stays near zero.
            float flex = hit > 0f ? Mathf.Sin(Mathf.Min(1f, hit * 2f) * Mathf.PI) : 0f;
            Place(_right, Right + new Vector2(0.025f * flex, 0f), PlayerSize, -8f * flex);

            if (travel > 0f && travel < 1f)
            {
                // Kept as a float so leg / legs below is float division.
                float legs = Bounces + 1;
                float phase = travel * legs;
                // Keeps leg at most 4, the last leg.
                int leg = Mathf.Min(Bounces, Mathf.FloorToInt(phase));
                float inLeg = phase - leg;
                float lowEnd = Bottom + 0.04f;
                float highEnd = Top - 0.04f;
                float y = TriangleY(travel, legs, lowEnd, highEnd);
                float x = Mathf.Lerp(Left.x + 0.08f, Right.x - 0.08f, travel);

                // The first leg starts at the gun rather than at a wall, so it gets no squash.
                float bounce = leg > 0 ? inLeg : 1f;
                // At the start of a leg grow is 1 - 0.4 = 0.6, and it climbs back to 1 a quarter
                // of the way in.
                float grow = bounce < 0.25f ? 1f - HitTime * (1f - bounce / 0.25f) : 1f;
                Place(_bullet, new Vector2(x, y), 0.07f, 0f, 1f, 1.3f, grow);

                // Each leg lasts 1.1 / 5 = 0.22 s, so inLeg < 0.3 shows the spark for about the
                // first 0.066 s after a bounce.
                if (leg > 0 && inLeg < ShootAt)
                {
                    // Odd legs begin at the ceiling and even legs at the floor, matching
                    // TriangleY.
                    float wall = leg % 2 == 1 ? highEnd + 0.03f : lowEnd - 0.03f;
                    // Travel at the start of a leg is leg / legs, and x is linear in travel, so
                    // this is where the bullet was when it hit.
                    float px = Mathf.Lerp(Left.x + 0.08f, Right.x - 0.08f, leg / legs);
                    Place(_spark, new Vector2(px, wall), 0.12f * (1f + inLeg), inLeg * 90f, 1f - inLeg / ShootAt);
                }
                else
                {
                    Hide(_spark);
                }
            }
            else
            {
                Hide(_bullet);
                Hide(_spark);
            }
        }


        // a triangle wave across [lo, hi], with the exact bounce heights relative to the travel
        private static float TriangleY(float travel, float legs, float lo, float hi)
        {
            float mid = (lo + hi) / 2f;
            float legAt = travel * legs;
            int leg = Mathf.FloorToInt(legAt);
            float inLeg = legAt - leg;
            // Leg 0 starts at the middle; later odd legs start at hi and even legs at lo.
            float from = leg == 0 ? mid : leg % 2 == 1 ? hi : lo;
            // The last leg ends at the middle, so the bullet reaches the enemy at mid height; leg
            // 1 runs hi to lo, leg 2 lo to hi.
            float to = leg >= Bounces ? mid : (leg + 1) % 2 == 1 ? hi : lo;
            return Mathf.Lerp(from, to, inLeg);
        }
    }
}
