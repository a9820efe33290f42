/*
 * Plays the same two-second card routine twice in a four-second loop, with s restarting at Lull.
 * The first pass turns the card from white to gold with three staggered sparkles; the second turns
 * it from gold to grey and shows a crack. Each pass shakes the card, squashes it flat to swap its
 * face, then pulses its size.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art {
    // Play: a card shakes and flips to gold with sparkles; then the gold card shakes and flips to a cracked grey.
    public class TwistOfFateArt : CardArtAnimation {
        private static readonly Vector2 CardPos = new Vector2(0.5f, 0.5f);
        private static readonly Color Gold = new Color(1f, 0.82f, 0.25f), Grey = new Color(0.55f, 0.55f, 0.6f);
        private readonly Image[] _sparkles = new Image[3];
        private Image _card, _crack;
        protected override float Loop { get { return 4f; } }

        protected override void Build() {
            _card = Piece("card");
            _crack = Piece("crack", new Color(0.25f, 0.25f, 0.28f));
            for (int i = 0; i < _sparkles.Length; i++) _sparkles[i] = Piece("twinkle", new Color(1f, 0.95f, 0.7f));
        }

        private const float Lull = 2f;
        protected override void Animate(float t) {
            bool split = t >= Lull;
            float s = split ? t - Lull : t;
            // The shake ramps up over 0.2–0.8, and the second factor cuts it to zero almost at
            // once at 0.8, just as the flip begins.
            float shake = Phase(s, 0.2f, 0.6f) * (1f - Phase(s, 0.8f, 0.01f));
            // Random is qualified because both System and UnityEngine are imported. The offset is
            // a new random jitter on each call.
            Vector2 at = Shift(CardPos, UnityEngine.Random.insideUnitCircle * 0.015f * shake);
            // Squash sideways and swap face at the midpoint of the flip.
            float swap = Phase(s, 0.8f, 0.4f);
            // The absolute cosine falls from 1 to 0 at swap = 0.5 and rises back to 1, so the face
            // changes exactly when the card has no width.
            float squash = Mathf.Abs(Mathf.Cos(swap * Mathf.PI));
            bool back = swap >= 0.5f;
            Color front = split ? Gold : Color.white, flip = split ? Grey : Gold;
            Tint(_card, back ? flip : front);
            float burst = 1f + 0.12f * Mathf.Sin(Phase(s, 1.2f, 0.3f) * Mathf.PI);
            Place(_card, at, 0.5f * burst, 0f, 1f, squash);
            if (split && back) Place(_crack, at, 0.30f * burst, 20f, Phase(s, 1.2f, 0.2f), squash);
            else Hide(_crack);
            // Sparkles pop above the card one at a time.
            for (int i = 0; i < _sparkles.Length; i++) {
                float sp = Phase(s, 1.2f + 0.12f * i, 0.4f);
                if (!split && sp > 0f && sp < 1f) {
                    Vector2 star = Shift(CardPos, new Vector2(0.17f * (i - 1), 0.2f - 0.06f * Mathf.Abs(i - 1)));
                    Place(_sparkles[i], star, 0.16f * Mathf.Sin(sp * Mathf.PI), sp * 90f);
                }
                else Hide(_sparkles[i]);
            }
        }
    }
}
