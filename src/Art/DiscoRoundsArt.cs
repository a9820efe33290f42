/*
 * Loops a disco ball bobbing and rocking near the top of the card. Three sparkles pop in and out
 * at pseudo-random spots around the ball, and four bullets stream left to right, each in its own
 * lane at its own speed, cycling through hues. Everything is computed from t alone.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    public class DiscoRoundsArt : CardArtAnimation
    {
        /// <summary>
        /// Lanes and Speeds are read with the same index, one entry per bullet, and Build sizes the
        /// array from Lanes. Speeds must therefore be at least as long as Lanes.
        /// </summary>
        private static readonly float[] Lanes = { 0.14f, 0.30f, 0.44f, 0.22f };
        private static readonly float[] Speeds = { 0.55f, 1.35f, 0.80f, 1.90f };

        private Image _ball;
        private Image[] _bullets;
        private Image[] _sparkles;

        protected override float Loop => 6f;

        protected override void Build()
        {
            _bullets = new Image[Lanes.Length];
            for (int i = 0; i < _bullets.Length; i++) _bullets[i] = Piece("bullet");

            _ball = Piece("discoball");
            _sparkles = new[] { Piece("twinkle"), Piece("twinkle"), Piece("twinkle") };
        }

        protected override void Animate(float t)
        {
            Vector2 ball = new Vector2(0.5f, 0.7f + 0.02f * Mathf.Sin(t * 2f));
            Place(_ball, ball, 0.42f, 12f * Mathf.Sin(t * 1.5f));

            for (int i = 0; i < _sparkles.Length; i++) {
                // Offsetting by i/3 staggers the sparkles. The integer part of u changes every 0.4
                // s and gives a new Hash seed, which moves the sparkle; the fraction is its life,
                // and sin(life·π) grows it from nothing and shrinks it back.
                float u = t * 2.5f + i / (float)_sparkles.Length;
                int seed = Mathf.FloorToInt(u);
                float life = u - seed;
                Vector2 at = Shift(ball, new Vector2(
                    Hash(seed * 7 + i) - 0.5f,
                    Hash(seed * 13 + i) - 0.5f) * 0.36f);
                Place(_sparkles[i], at, 0.14f * Mathf.Sin(life * Mathf.PI), life * 90f);
            }

            for (int i = 0; i < _bullets.Length; i++) {
                // x wraps over a span of 1.4, from -0.2 to 1.2, so each bullet enters and leaves
                // beyond the 0 to 1 range. Hash(i) staggers where each one starts.
                float x = Mathf.Repeat(t * Speeds[i] + Hash(i), 1.4f) - 0.2f;
                // The hue cycles every 2.5 s, and each bullet is offset by 0.27 of the wheel.
                Tint(_bullets[i], Color.HSVToRGB(Mathf.Repeat(t * 0.4f + i * 0.27f, 1f), 0.8f, 1f));
                Place(_bullets[i], new Vector2(x, Lanes[i]), 0.08f);
            }
        }
    }
}
