/*
 * Animates a copy of a card. A swaying cat sits below two card slots, and a copy slides from the
 * original to its own place, swinging from a -6 to a +6 degree tilt. A glint marks its landing,
 * the original stays still, and only the copy fades near the end of the 3 second loop.
 */
using UnityEngine;

namespace LanroRex.Art
{
    public class CopycatArt : CardArtAnimation
    {
        private const float CardSize = 0.46f;
        private static readonly Vector2 Original = new Vector2(0.3f, 0.62f);
        private static readonly Vector2 CopyPos = new Vector2(0.7f, 0.62f);

        private UnityEngine.UI.Image _cat;
        private UnityEngine.UI.Image _card;
        private UnityEngine.UI.Image _copy;
        private UnityEngine.UI.Image _sparkle;

        protected override float Loop => 3f;

        protected override void Build()
        {
            _card = Piece("card");
            _copy = Piece("card");
            _sparkle = Piece("twinkle", new Color(1f, 0.95f, 0.7f));
            // The cat is created last, so it is drawn over the cards.
            _cat = Piece("cat");
        }

        protected override void Animate(float t)
        {
            // The cat sits near the cards, swaying as it works.
            Place(_cat, new Vector2(0.5f, 0.20f + 0.015f * Mathf.Sin(t * 4)), 0.40f, 7f * Mathf.Sin(t * 2));

            // The original.
            Place(_card, Original, CardSize, -6);

            // The copy slides out from the original, swings round, and settles beside it.
            var slide = EaseInOut(Phase(t, 0.4f, 1f));
            // The copy starts at 0.3 alpha on top of the original and becomes solid as slide
            // reaches 1; after that, fade takes it out from 2.5.
            var fade = Phase(t, 2.5f, 0.4f);
            Place(_copy, Vector2.Lerp(Original, CopyPos, slide), CardSize, Mathf.Lerp(-6f, 6f, slide), Mathf.Lerp(0.3f, 1f, slide) * (1 - fade));

            // A glint as it lands.
            var spark = Phase(t, 1.4f, 0.35f);
            // The glint starts at 1.4, just as the slide from 0.4 lasting 1 ends, and sits up and
            // right of the copy's final spot.
            if (spark > 0 && spark < 1)
                Place(_sparkle, Shift(CopyPos, new Vector2(0.12f, 0.12f)), 0.28f * Mathf.Sin(spark * Mathf.PI), spark * 90f);
            else
                Hide(_sparkle);
        }
    }
}
