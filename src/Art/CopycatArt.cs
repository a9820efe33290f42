using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Copycat: a cat bobs below a card while a faint copy of the card slides out beside it,
    /// tilts the other way, firms up and fades.
    /// </summary>
    public class CopycatArt : CardArtAnimation
    {
        private const float CardSize = 0.46f;

        private static readonly Vector2 Original = new Vector2(0.3f, 0.62f);
        private static readonly Vector2 CopyPos = new Vector2(0.7f, 0.62f);

        private Image _cat;
        private Image _card;
        private Image _copy;
        private Image _sparkle;

        protected override float Loop => 3.0f;

        protected override void Build()
        {
            _card = Piece("card");
            _copy = Piece("card");
            _sparkle = Piece("twinkle", new Color(1f, 0.95f, 0.7f));
            _cat = Piece("cat");
        }

        protected override void Animate(float t)
        {
            // The cat bobs below the cards.
            Place(_cat, new Vector2(0.5f, 0.2f + 0.015f * Mathf.Sin(t * 4f)), 0.4f, 7f * Mathf.Sin(t * 2f));

            Place(_card, Original, CardSize, -6f);

            // The copy slides out from the original, tilting the other way and firming up,
            // then fades.
            float step = EaseInOut(Phase(t, 0.4f, 1f));
            // The copy fades from 2.5 to 2.9 s, before the 3 s loop wraps.
            float hidden = Phase(t, 2.5f, 0.4f);
            Place(_copy, Vector2.Lerp(Original, CopyPos, step), CardSize, Mathf.Lerp(-6f, 6f, step), Mathf.Lerp(0.3f, 1f, step) * (1f - hidden));

            // A sparkle as the copy arrives.
            float sparkle = Phase(t, 1.4f, 0.35f);

            if (sparkle > 0f && sparkle < 1f)
                Place(_sparkle, Shift(CopyPos, new Vector2(0.12f, 0.12f)), 0.28f * Mathf.Sin(sparkle * Mathf.PI), sparkle * 90f);
            else
                Hide(_sparkle);
        }
    }
}
