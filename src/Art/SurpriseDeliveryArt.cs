/*
 * Animates three drops beside the player: two crates, each a square with two crossed planks, and
 * then a keg on top of them. Rest gives each landing point; Animate drops each item from above on
 * a staggered schedule, bounces it, flashes the shield and fades everything in the last 0.3 s.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Two crates drop in turn beside the player, then a keg lands on top of them
    /// and sparks. The shield flashes once and breaks as the drops begin.
    /// </summary>
    public class SurpriseDeliveryArt : CardArtAnimation
    {
        /// <summary>
        /// Crates counts all three drops, keg included. Build and Animate use crate images for
        /// indices below Crates - 1 and the keg for the last index.
        /// </summary>
        private const int Crates = 3;
        private const float Ground = 0.20f;
        private const float Size = 0.17f;
        private const float Drop = 0.35f;
        private const float Every = 0.18f;
        private const float BlockAt = 0.20f;

        private static readonly Color Wood = new Color(0.62f, 0.40f, 0.20f);
        private static readonly Color Plank = new Color(0.45f, 0.27f, 0.12f);

        private readonly Image[] _bodies = new Image[Crates];
        private readonly Image[] _planksA = new Image[Crates];
        private readonly Image[] _planksB = new Image[Crates];
        private Image _floor;
        private Image _player;
        private Image _shield;
        private Image _spark;
        private Image _keg;

        protected override float Loop => 2.6f;

        protected override void Build()
        {
            _floor = Piece("square", new Color(0.30f, 0.30f, 0.35f));
            _player = Piece("player", PlayerColor);
            _shield = Piece("orb", new Color(0.6f, 0.85f, 1f));
            for (int i = 0; i < Crates - 1; i++)
            {
                _bodies[i] = Piece("square", Wood);
                _planksA[i] = Piece("square", Plank);
                _planksB[i] = Piece("square", Plank);
            }

            _keg = Piece("keg");
            _spark = Piece("spark", new Color(1f, 0.85f, 0.3f));
        }

        /// <summary>
        /// Crate 1 rests at x = 0.55 + 0.17 * 1.05 ≈ 0.729. The keg (i = 2) centres between the
        /// crates at x ≈ 0.639 and sits one crate height plus a 5% gap higher, at y ≈ 0.465.
        /// </summary>
        private static Vector2 Rest(int i)
        {
            // The two crates sit side by side on the floor; the keg lands on top of them.
            return i < Crates - 1
                ? new Vector2(0.55f + (i * Size * 1.05f), Ground + (Size / 2f))
                : new Vector2(0.55f + (0.5f * Size * 1.05f), Ground + (Size / 2f) + (Size * 1.05f));
        }

        protected override void Animate(float t)
        {
            PlaceBox(_floor, new Vector2(0.5f, 0.17f), new Vector2(1.2f, 0.06f), 0f, 1f);
            Place(_player, new Vector2(0.25f, 0.30f), 0.2f, 0f, 1f, 1f, 1f);

            // One thin shield flash that breaks as the drops begin.
            float broke = Phase(t, BlockAt, 0.3f);
            if (broke > 0f && broke < 1f)
            {
                Place(_shield, new Vector2(0.25f, 0.30f), 0.2f + (0.15f * broke), 0f, 0.7f * (1f - broke), 1f, 1f);
            }
            else
            {
                Hide(_shield);
            }

            // Everything dissolves while the whole thing replays from the top.
            float fade = 1f - Phase(t, Loop - 0.3f, 0.3f);
            for (int i = 0; i < Crates; i++)
            {
                // Item i starts falling at 0.35 + 0.18 * i s and takes 0.35 s, so the keg leaves
                // at 0.71 s and lands at 1.06 s.
                float d = Phase(t, 0.35f + (i * Every), Drop);
                Vector2 rest = Rest(i);
                // While falling, y moves from 1.15 to rest.y along d squared, so the drop speeds
                // up like gravity. After landing, a rectified sine hop of up to 0.03 is damped by
                // exp(-6 s) and has mostly died within half a second.
                float y = d < 1f ? Mathf.Lerp(1.15f, rest.y, d * d) : rest.y + (0.03f * Mathf.Max(0f, Mathf.Sin((t - (0.35f + (i * Every) + Drop)) * 18f))) * Mathf.Exp(-6f * (t - (0.35f + (i * Every) + Drop)));
                var at = new Vector2(rest.x, y);
                // An item stays at alpha 0 until its drop starts, then shares the end-of-loop
                // fade.
                float show = d > 0f ? fade : 0f;
                if (i < Crates - 1)
                {
                    PlaceBox(_bodies[i], at, new Vector2(Size / Aspect, Size), 0f, show);
                    PlaceBox(_planksA[i], at, new Vector2(Size * 1.2f / Aspect, Size * 0.14f), 45f, show);
                    PlaceBox(_planksB[i], at, new Vector2(Size * 1.2f / Aspect, Size * 0.14f), -45f, show);
                }
                else
                {
                    Place(_keg, at, Size * 1.05f, 0f, show, 1f, 1f);
                    // The keg's spark starts 0.1 s after it lands. Over 0.5 s it grows and shrinks
                    // with sin(pi * spin) and turns half a revolution.
                    float spin = Phase(t, 0.35f + (i * Every) + Drop + 0.1f, 0.5f);
                    if (spin > 0f && spin < 1f)
                    {
                        Place(_spark, at + new Vector2(0.06f, 0.08f), 0.10f * Mathf.Sin(spin * Mathf.PI), spin * 180f, fade, 1f, 1f);
                    }
                    else
                    {
                        Hide(_spark);
                    }
                }
            }
        }
    }
}
