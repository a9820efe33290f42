using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// A star swoops in at the player's head, clangs off it with a spark and flies back out.
    /// It comes from alternating sides each beat.
    /// </summary>
    public class IronWillArt : CardArtAnimation
    {
        private static readonly Color Steel = new Color(0.62f, 0.68f, 0.78f);
        private static readonly Color Star = new Color(1f, 0.9f, 0.3f);
        private static readonly Vector2 Body = new Vector2(0.5f, 0.32f);
        private const float BodySize = 0.36f;
        /// <summary>
        /// Two beats must fill Loop (2 × 1.1 = 2.2), or the alternating sides drift out of step.
        /// </summary>
        private const float Every = 1.1f;
        private const float In = 0.4f;
        private const float Out = 0.5f;

        private Image _player;
        private Image _star;
        private Image _clang;

        protected override float Loop => 2.2f;

        protected override void Build()
        {
            _player = Piece("player", Steel);
            _star = Piece("twinkle", Star);
            _clang = Piece("spark");
        }

        protected override void Animate(float t)
        {
            Place(_player, Body, BodySize, 0f);

            // True in the first beat, which puts the star on the +x (right) side, so it flies in
            // leftward.
            var toLeft = t < Every;
            // Time within the beat, 0 to 1.1: 0.9 of flight (In + Out), then 0.2 with no star.
            var trip = t % Every;

            // in from the side, to the head, and back out on the same side
            var side = toLeft ? 1f : -1f;
            var wing = Shift(Body, new Vector2(side * 0.75f, 0.5f));
            var head = Shift(Body, new Vector2(side * 0.16f, 0.12f));
            var pass = Shift(Body, new Vector2(side * 0.7f, 0.7f));

            if (trip < In)
            {
                var p = trip / In;
                // Squaring p makes the star speed up into the head.
                Place(_star, Vector2.Lerp(wing, head, p * p), 0.13f, trip * 720f);
            }
            else if (trip < In + Out)
            {
                var p = (trip - In) / Out;
                Place(_star, Vector2.Lerp(head, pass, EaseOut(p)), 0.13f * (1f - p * 0.5f), trip * 900f, 1f - p);
            }
            else Hide(_star);

            // the clang: a spark that swells and fades at the head
            var clang = Phase(trip, In, 0.25f);
            if (clang > 0f && clang < 1f)
                Place(_clang, head, 0.2f * Mathf.Sin(clang * Mathf.PI), clang * 90f);
            else Hide(_clang);

            // A short shake in the first 0.08 after impact.
            if (trip > In && trip < In + 0.08f) Shake(0.01f);
        }
    }
}
