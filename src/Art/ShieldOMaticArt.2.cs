/*
 * Times the bullet, the shield and a spark around Incoming. The bullet reaches the impact point at
 * t = Incoming and then leaves up and to the right. The shield starts rising at ShieldUp, slightly
 * earlier, and its alpha argument is rise * (1 - fade), where fade starts 0.25 after Incoming. The
 * spark window also opens at Incoming.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>A bullet hurtles in and the shield flares up just in time, bending it away in a
    /// spark before the bubble fades again.</summary>
    public class ShieldOMaticArt : CardArtAnimation
    {
        private static readonly Vector2 PlayerPos = new(0.3f, 0.45f);
        private const float PlayerSize = 0.36f;
        private const float ShieldSize = 0.62f;
        private const float Incoming = 0.8f;
        private const float ShieldUp = 0.62f;

        private Image _player;
        private Image _shield;
        private Image _bullet;
        private Image _flash;

        protected override float Loop => 2.4f;

        protected override void Build()
        {
            _player = Piece("player", PlayerColor);
            _bullet = Piece("bullet", new Color(1f, 0.4f, 0.3f));
            _shield = Piece("shield");
            _flash = Piece("twinkle", new Color(0.8f, 0.92f, 1f));
        }

        protected override void Animate(float t)
        {
            Place(_player, PlayerPos, PlayerSize);

            // The impact point is 0.62 * 0.45 = 0.279 to the right of the player, on the shield's
            // right side.
            Vector2 impact = Shift(PlayerPos, new Vector2(ShieldSize * 0.45f, 0f));
            if (t < Incoming)
            {
                var p = t / Incoming;
                // The bullet enters from x = 1.15 at the impact height, rotated 180°.
                Place(_bullet, Vector2.Lerp(new Vector2(1.15f, impact.y), impact, p), 0.08f, 180f);
            }
            else
            {
                var deflect = Phase(t, Incoming, 0.5f);
                // Once the deflection window has finished, the bullet's alpha argument is 0, so it
                // is not left sitting at the end point.
                Place(_bullet, Vector2.Lerp(impact, new Vector2(1.25f, impact.y + 0.25f), deflect), 0.08f,
                    12f, deflect < 1f ? 1f : 0f);
            }

            var rise = Phase(t, ShieldUp, 0.12f);
            var fade = Phase(t, Incoming + 0.25f, 0.4f);
            // The size runs from 0.6 to 1 times ShieldSize as Spring(rise) goes from 0 to 1.
            Place(_shield, PlayerPos, ShieldSize * (0.6f + 0.4f * Spring(rise)), 0f,
                rise * (1f - fade));

            var flash = Phase(t, Incoming, 0.25f);
            if (flash > 0f && flash < 1f)
                Place(_flash, impact, 0.3f * Mathf.Sin(flash * Mathf.PI), flash * 120f);
            else
                Hide(_flash);
        }
    }
}
