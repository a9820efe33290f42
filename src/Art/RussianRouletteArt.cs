using LanroRex.Cards;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Russian Roulette: the cylinder spins to a stop, the top chamber flashes and a
    /// bullet fires out of it.
    /// </summary>
    public class RussianRouletteArt : CardArtAnimation
    {
        private static readonly Vector2 Center = new Vector2(0.5f, 0.5f);

        private const float CylinderSize = 0.66f;

        private const float Spin = 1.6f;

        private const float Turns = 4f;

        // the chamber at the top, where the firing pin is
        private const float ChamberOffset = 0.29f;

        private Image _cylinder;

        private Image _flash;

        private Image _bullet;

        /// <summary>
        /// Timeline: spin 0–1.6, flash 1.7–1.95, shot 1.75–2.35. The cylinder then sits still until
        /// the 3.0 s loop restarts.
        /// </summary>
        protected override float Loop => 3.0f;


        protected override void Build()
        {
            _bullet = Piece("bullet", new Color(1f, 0.15f, 0.15f));
            _cylinder = Piece("cylinder");
            _flash = Piece("twinkle", new Color(1f, 0.85f, 0.6f));
        }


        protected override void Animate(float t)
        {
            // the cylinder decelerates as it comes to rest on a chamber
            float frac = Phase(t, 0f, Spin);
            // Cubic ease-out: the cylinder starts fastest and reaches zero speed exactly at the
            // end of Spin.
            float eased = 1f - Mathf.Pow(1f - frac, 3f);
            // Four whole turns come to -1440°, the same pose as 0°. This keeps the loop seam
            // invisible; a fractional Turns would make it jump.
            Place(_cylinder, Center, CylinderSize, -Turns * 360f * eased);

            // The offset scales with the cylinder: 0.29 * 0.66 ≈ 0.19 above centre.
            Vector2 chamber = Shift(Center, new Vector2(0f, ChamberOffset * CylinderSize));

            // muzzle flash on the chamber as the bullet is seated
            float seated = Phase(t, Spin + 0.1f, 0.25f);
            if (seated > 0f && seated < 1f)
            {
                Place(_flash, chamber, 0.5f * Mathf.Sin(seated * Mathf.PI), seated * 90f);
            }
            else
            {
                Hide(_flash);
            }

            // the shot races out
            float shot = Phase(t, Spin + 0.15f, 0.6f);
            if (shot > 0f && shot < 1f)
            {
                // The bullet appears 0.2 right of the chamber and moves 1.4 * Aspect farther over
                // 0.6 s.
                Place(_bullet, Shift(chamber, new Vector2(0.2f + shot * 1.4f * Aspect, 0f)), 0.16f);
                if (shot < 0.25f)
                {
                    Shake(0.025f * (1f - shot / 0.25f));
                }
            }
            else
            {
                Hide(_bullet);
            }
        }
    }
}
