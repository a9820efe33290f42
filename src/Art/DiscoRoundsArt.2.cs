/*
 * Draws a bobbing, swaying disco ball, three twinkles that jump to new spots around it, and four
 * bullets that scroll along their own rows while their hue cycles. Animate reads Lanes and Speeds
 * with the same index it uses for the bullets, and Build creates one bullet per Lanes entry.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>Colourful bullets fly along separate lanes as the disco ball spins above them.</summary>
    public class DiscoRoundsArt : CardArtAnimation
    {
        /// <summary>
        /// The two arrays are paired by index, so Speeds needs at least as many entries as Lanes.
        /// </summary>
        private static readonly float[] Lanes = { 0.14f, 0.3f, 0.44f, 0.22f };
        private static readonly float[] Speeds = { 0.55f, 1.35f, 0.8f, 1.9f };

        private Image[] _bullets;
        private Image _ball;
        private Image[] _sparkles;

        protected override float Loop => 6f;

        protected override void Build()
        {
            _bullets = new Image[Lanes.Length];
            for (var i = 0; i < _bullets.Length; i++) _bullets[i] = Piece("bullet");
            _ball = Piece("discoball");
            _sparkles = new[] { Piece("twinkle"), Piece("twinkle"), Piece("twinkle") };
        }

        protected override void Animate(float t)
        {
            Vector2 ball = new(0.5f, 0.7f + 0.02f * Mathf.Sin(t * 2f));
            Place(_ball, ball, 0.42f, 12f * Mathf.Sin(t * 1.5f));

            for (var i = 0; i < _sparkles.Length; i++)
            {
                // Adding i/3 staggers the twinkles a third of a cycle apart. step changes once per
                // whole unit and reseeds the Hash offsets, while p runs from 0 to 1 inside it; for
                // example, t = 1 and i = 1 give time 2.833, step 2 and p 0.833.
                var time = t * 2.5f + i / 3f;
                var step = Mathf.FloorToInt(time);
                var p = time - step;
                Vector2 at = Shift(ball,
                    new Vector2(Hash(step * 7 + i) - 0.5f, Hash(step * 13 + i) - 0.5f) * 0.36f);
                Place(_sparkles[i], at, 0.14f * Mathf.Sin(p * Mathf.PI), p * 90f);
            }

            for (var i = 0; i < _bullets.Length; i++)
            {
                // Repeat wraps over 1.4 and then subtracts 0.2, so x spans -0.2 to 1.2. Hash(i)
                // gives each bullet its own starting offset.
                var x = Mathf.Repeat(t * Speeds[i] + Hash(i), 1.4f) - 0.2f;
                // Hues are 0.27 apart per bullet, advance 0.4 per unit of t, and are wrapped into
                // 0..1.
                Tint(_bullets[i], Color.HSVToRGB(Mathf.Repeat(t * 0.4f + i * 0.27f, 1f), 0.8f, 1f));
                Place(_bullets[i], new Vector2(x, Lanes[i]), 0.08f, 0f);
            }
        }
    }
}
