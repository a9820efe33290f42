/*
 * Spins the cylinder with a cubic ease-out that finishes at Spin, then shows a flash and a red
 * bullet at the top chamber shortly after. The flash and the bullet are each drawn only while
 * their own progress lies strictly between 0 and 1, and are hidden otherwise. The shake is limited
 * to the first quarter of the bullet's travel.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>The revolver cylinder whirls and stops, the top chamber flashes and a red bullet
    /// flies out of it.</summary>
    public class RussianRouletteArt : CardArtAnimation
    {
        private static readonly Vector2 Center = new(0.5f, 0.5f);
        private const float CylinderSize = 0.66f;
        private const float Spin = 1.6f;
        private const float Turns = 4f;
        private const float ChamberOffset = 0.29f;

        private Image _cylinder;
        private Image _flash;
        private Image _bullet;

        protected override float Loop => 3f;

        protected override void Build()
        {
            _bullet = Piece("bullet", new Color(1f, 0.15f, 0.15f));
            _cylinder = Piece("cylinder");
            _flash = Piece("twinkle", new Color(1f, 0.85f, 0.6f));
        }

        protected override void Animate(float t)
        {
            // The curve 1 - (1 - p)³ starts fast and slows to a stop. When eased reaches 1 the
            // angle is -360 * 4 = -1440°, a whole number of turns, so the cylinder ends at the
            // orientation it started from.
            var eased = 1f - Mathf.Pow(1f - Phase(t, 0f, Spin), 3f);
            Place(_cylinder, Center, CylinderSize, -360f * Turns * eased);

            // The top chamber sits above the centre by CylinderSize * ChamberOffset = 0.66 * 0.29
            // = 0.1914.
            Vector2 barrel = Shift(Center, new Vector2(0f, CylinderSize * ChamberOffset));

            // The top chamber flashes once the cylinder has stopped.
            var fire = Phase(t, Spin + 0.1f, 0.25f);
            if (fire > 0f && fire < 1f)
                Place(_flash, barrel, 0.5f * Mathf.Sin(fire * Mathf.PI), fire * 90f);
            else
                Hide(_flash);

            var shot = Phase(t, Spin + 0.15f, 0.6f);
            if (shot > 0f && shot < 1f)
            {
                // The bullet starts 0.2 right of the barrel and adds up to 1.4 * Aspect of
                // horizontal travel.
                Place(_bullet, Shift(barrel, new Vector2(0.2f + shot * 1.4f * Aspect, 0f)), 0.16f, 0f);
                // The shake strength falls linearly from 0.025 to 0 over the first quarter of the
                // shot.
                if (shot < 0.25f) Shake(0.025f * (1f - shot / 0.25f));
            }
            else
            {
                Hide(_bullet);
            }
        }
    }
}
