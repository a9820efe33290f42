/*
 * Animates the Shape Matters card over a 3.45-second loop. An enemy bullet crosses to the player
 * from 0.9 to 1.15 s, and the health bar drops to 0.6, holds for 0.3 s and climbs back to full
 * over 1.1 s. While health is full the player glows with an orbiting spark, and on regaining full
 * health the glow springs back in. The bar, the glow and the spark all key off the same hp value.
 */
using LanroRex.Cards;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Shape Matters: an enemy bullet knocks your HP down, it regenerates back to full,
    /// and you glow once you are whole again.
    /// </summary>
    public class ShapeMattersArt : CardArtAnimation
    {
        private static readonly Vector2 Body = new Vector2(0.45f, 0.38f);

        private static readonly Vector2 Enemy = new Vector2(0.88f, 0.38f);

        private static readonly Color Gold = new Color(1f, 0.85f, 0.3f);

        private static readonly Color Green = new Color(0.4f, 0.95f, 0.45f);

        private const float Hit = 0.9f;

        private const float Travel = 0.25f;

        private const float Regen = 1.1f;

        private Image _glow;

        private Image _player;

        private Image _spark;

        private Image _bullet;

        private Image _hpBack;

        private Image _hp;

        /// <summary>
        /// 0.9 + 0.25 = 1.15 s, when the bullet reaches the player.
        /// </summary>
        private static float Landed => Hit + Travel;

        protected override float Loop => Landed + 0.3f + Regen + 0.9f;


        protected override void Build()
        {
            _glow = Piece("disc", Gold);
            _player = Piece("player", PlayerColor);
            _spark = Piece("twinkle", Gold);
            _bullet = Piece("bullet", EnemyColor);
            _hpBack = Piece("square", new Color(0.15f, 0.15f, 0.18f));
            _hp = Piece("square", Green);
        }


        protected override void Animate(float t)
        {
            // Progress is computed directly rather than through Phase, so the range check below
            // alone decides visibility.
            float shot = (t - Hit) / Travel;
            if (shot >= 0f && shot < 1f)
            {
                // Ends 0.08 right of the body centre.
                Vector2 at = Vector2.Lerp(Enemy, Body + new Vector2(0.08f, 0f), shot);
                Place(_bullet, at, 0.04f, 180f, 1f, 1.6f);
            }
            else
            {
                Hide(_bullet);
            }

            float heal = Phase(t, Landed + 0.3f, Regen);
            // Full before the hit; afterwards eased from 0.6 back to 1.
            float hp = t < Landed ? 1f : Mathf.Lerp(0.6f, 1f, EaseInOut(heal));
            // The tolerance lets a float interpolation that falls just short of 1 still count as
            // full.
            bool whole = hp >= 0.999f;

            // Before the hit hp is 1, so the glow shows at plain size; the spring runs only from
            // 2.55 s, when regen is done.
            float flash = whole && t > Landed ? Spring(Phase(t, Landed + 0.3f + Regen, 0.4f)) : 1f;
            // The player nudges left by 0.015 for 0.12 s after the hit.
            float wince = t > Landed && t < Landed + 0.12f ? 0.015f : 0f;
            Place(_player, Body + new Vector2(-wince, 0f), 0.24f);

            if (whole)
            {
                Place(_glow, Body, 0.36f * flash * (1f + 0.04f * Mathf.Sin(t * 5f)), 0f, 0.35f);
                float ang = t * 4f;
                // The spark circles on an ellipse 0.2 / Aspect wide and 0.1 tall, centred 0.06
                // above the body, at 4 radians per second.
                Vector2 spot = Body + new Vector2(Mathf.Cos(ang) * 0.2f / Aspect, 0.06f + Mathf.Sin(ang) * 0.1f);
                Place(_spark, spot, 0.07f * flash, t * 200f);
            }
            else
            {
                Hide(_glow);
                Hide(_spark);
            }

            Vector2 bar = Body + new Vector2(0f, -0.2f);
            PlaceBox(_hpBack, bar, new Vector2(0.34f / Aspect, 0.035f), 0f);
            // the bar keeps its left edge fixed and grows to the right as the hit returns
            PlaceBox(_hp, bar - new Vector2(0.34f * (1f - hp) / 2f / Aspect, 0f), new Vector2(0.34f * hp / Aspect, 0.035f), 0f);
            // A full bar is tinted halfway between green and gold.
            Tint(_hp, whole ? Color.Lerp(Green, Gold, 0.5f) : Green);
        }
    }
}
