/*
 * Animates the Secret Ingredient card over a 3.2-second loop made of four 0.8-second slots, one
 * per entry of Drops. Each slot shows only its own item, which falls from above the frame into the
 * jar over 0.45 s. The jar then swells, tilts and twinkles for 0.35 s.
 */
using LanroRex.Cards;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Secret Ingredient: things fall into the jar one after another.
    /// </summary>
    public class SecretIngredientArt : CardArtAnimation
    {
        private static readonly Vector2 JarAt = new Vector2(0.5f, 0.36f);

        /// <summary>
        /// Names of the piece images; their order is the drop order, and their count sets the loop
        /// length.
        /// </summary>
        private static readonly string[] Drops = { "flashbang", "spring", "coin_heads", "landmine" };

        private const float Each = 0.8f;

        private const float Fall = 0.45f;

        private readonly Image[] _drops = new Image[Drops.Length];

        private Image _jar;

        private Image _twinkle;

        protected override float Loop => Each * Drops.Length;


        protected override void Build()
        {
            for (int i = 0; i < Drops.Length; i++)
            {
                _drops[i] = Piece(Drops[i]);
            }

            _jar = Piece("jar");
            _twinkle = Piece("twinkle", new Color(0.9f, 0.7f, 1f));
        }


        protected override void Animate(float t)
        {
            // Min keeps the index at 3 when t reaches the loop end, where 3.2 / 0.8 = 4.
            int now = Mathf.Min(Drops.Length - 1, (int)(t / Each));
            float local = t - now * Each;

            for (int i = 0; i < Drops.Length; i++)
            {
                if (i != now)
                {
                    Hide(_drops[i]);
                }
            }

            float p = Phase(local, 0f, Fall);
            // p² makes the fall accelerate; even slots start at x 0.56 and odd slots at 0.44, both
            // from y 1.05 above the frame.
            Vector2 at = Vector2.Lerp(new Vector2(0.5f + (now % 2 == 0 ? 0.06f : -0.06f), 1.05f), Shift(JarAt, new Vector2(0f, 0.05f)), p * p);
            // The item halves in size, spins at 300 degrees per second and fades out over the last
            // 0.08 s of its fall.
            Place(_drops[now], at, 0.2f * (1f - 0.5f * p), local * 300f, 1f - Phase(local, Fall - 0.08f, 0.08f));

            // each landing stirs the jar and lights it up once
            float land = Phase(local, Fall, 0.35f);
            float stir = land > 0f && land < 1f ? Mathf.Sin(land * Mathf.PI) * (1f - land) : 0f;
            // The jar grows by up to 8% and tilts 6 degrees times stir, alternating direction by
            // slot.
            Place(_jar, JarAt, 0.62f * (1f + 0.08f * stir), 6f * stir * (now % 2 == 0 ? 1f : -1f));
            if (land > 0f && land < 1f)
            {
                Place(_twinkle, Shift(JarAt, new Vector2(0.16f, 0.22f)), 0.24f * Mathf.Sin(land * Mathf.PI), land * 120f);
            }
            else
            {
                Hide(_twinkle);
            }
        }
    }
}
