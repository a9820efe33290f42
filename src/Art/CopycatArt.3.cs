/*
 * Draws a bobbing, swaying cat, a fixed tilted card, and a second card that moves from the first
 * card's spot to CopyPos and tilts from -6 to 6 as it goes. Build creates the images and Animate
 * poses them from t, with Loop set to 3. The copy's fifth Place argument climbs from 0.3 to 1 with
 * the same glide value and is multiplied by 1 - fade, where fade starts at 2.5. A twinkle is posed
 * near CopyPos only inside its own short window.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>Two cards: the original stays in place while a sparkling copy glides out beside it
    /// and fades away again.</summary>
    public class CopycatArt : CardArtAnimation
    {
        private static readonly Vector2 Original = new(0.3f, 0.62f);
        private static readonly Vector2 CopyPos = new(0.7f, 0.62f);
        private const float CardSize = 0.46f;

        private Image _cat;
        private Image _card;
        private Image _copy;
        private Image _sparkle;

        protected override float Loop => 3f;

        protected override void Build()
        {
            _card = Piece("card");
            _copy = Piece("card");
            _sparkle = Piece("twinkle", new Color(1f, 0.95f, 0.7f));
            _cat = Piece("cat");
        }

        protected override void Animate(float t)
        {
            Place(_cat, new Vector2(0.5f, 0.2f + 0.015f * Mathf.Sin(t * 4f)), 0.4f,
                7f * Mathf.Sin(t * 2f), 1f, 1f, 1f);
            Place(_card, Original, CardSize, -6f);

            // glide covers the window that starts at 0.4 and lasts 1, so position, tilt and the
            // fifth argument all move together.
            float glide = EaseInOut(Phase(t, 0.4f, 1f));
            float fade = Phase(t, 2.5f, 0.4f);
            Place(_copy, Vector2.Lerp(Original, CopyPos, glide), CardSize,
                Mathf.Lerp(-6f, 6f, glide), Mathf.Lerp(0.3f, 1f, glide) * (1f - fade), 1f, 1f);

            var sparkle = Phase(t, 1.4f, 0.35f);
            // Outside the open interval the twinkle is hidden, so its size 0.28 * sin(sparkle *
            // PI) is only used where it is above zero.
            if (sparkle > 0f && sparkle < 1f)
                Place(_sparkle, Shift(CopyPos, new Vector2(0.12f, 0.12f)), 0.28f * Mathf.Sin(sparkle * Mathf.PI),
                    sparkle * 90f);
            else
                Hide(_sparkle);
        }
    }
}
