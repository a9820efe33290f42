/*
 * Splits the loop into two halves of length Half. In the first half the player goes from A to B,
 * and in the second from B to A, with age restarting so both halves share one timeline. Each half
 * fades the player out, moves it, and fades it back in, with one set of three puffs at each end.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>The player fades into a puff of smoke and reappears somewhere else, over and
    /// over — a cloud of smoke drifting away at each end.</summary>
    public class VanishArt : CardArtAnimation
    {
        private static readonly Vector2 A = new(0.28f, 0.42f);
        private static readonly Vector2 B = new(0.72f, 0.42f);
        private const float PlayerSize = 0.38f;
        private const float Half = 2.2f;

        private Image _player;
        private Image[] _puffsOut;
        private Image[] _puffsIn;

        protected override float Loop => 4.4f;

        protected override void Build()
        {
            _player = Piece("player", PlayerColor);
            _puffsOut = new[] { Piece("smoke"), Piece("smoke"), Piece("smoke") };
            _puffsIn = new[] { Piece("smoke"), Piece("smoke"), Piece("smoke") };
        }

        protected override void Animate(float t)
        {
            var flip = t >= Half;
            var age = flip ? t - Half : t;
            Vector2 from = flip ? B : A;
            Vector2 to = flip ? A : B;

            // Fades out and fades back in at the other end.
            var shown = 1f - Phase(age, 0.5f, 0.15f) + Phase(age, 1.5f, 0.2f);
            Place(_player, age < 1.5f ? from : to, PlayerSize, 0f, Mathf.Clamp01(shown));

            // Each set of puffs gets an age shifted to the start of its own fade.
            Puffs(_puffsOut, from, age - 0.5f);
            Puffs(_puffsIn, to, age - 1.5f);
        }

        private void Puffs(Image[] puffs, Vector2 at, float age)
        {
            for (var i = 0; i < puffs.Length; i++)
            {
                // Puffs are hidden before their start and once drift reaches 1, which happens 0.9
                // after the start.
                var drift = Mathf.Clamp01(age / 0.9f);
                if (age < 0f || drift >= 1f) { Hide(puffs[i]); continue; }
                // The three puffs point 120° apart, starting 90° from Vector2.right.
                Vector2 direction = Rotate(Vector2.right, 90f + i * 120f);
                Place(puffs[i], Shift(at, direction * 0.16f * EaseOut(drift)),
                    Mathf.Lerp(0.25f, 0.42f, drift), i * 50f, 0.9f * (1f - drift));
            }
        }
    }
}
