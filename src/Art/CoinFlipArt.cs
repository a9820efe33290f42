using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Coin Flip: the coin spins in the air, lands with a thud and a small shake, and sparkles.
    /// The first flip of the loop lands heads, the second tails.
    /// </summary>
    public class CoinFlipArt : CardArtAnimation
    {
        private const float Flip = 2.2f;   // one flip, in the air and landed
        private const float Air = 1.1f;    // how much of it the coin spends spinning
        private const float CoinSize = 0.42f;
        private const float Turns = 4f;    // turns made in the air

        private static readonly Vector2 Rest = new Vector2(0.5f, 0.42f);

        private Image _heads;
        private Image _tails;
        private Image _twinkle;

        /// <summary>
        /// Two flips of 2.2 s each. t % Flip restarts the arc for the second one.
        /// </summary>
        protected override float Loop => 4.4f;

        protected override void Build()
        {
            _heads = Piece("coin_heads");
            _tails = Piece("coin_tails");
            _twinkle = Piece("twinkle", new Color(1f, 0.95f, 0.6f));
        }

        protected override void Animate(float t)
        {
            // The coin that is showing this flip, and the one it swaps to.
            bool firstFlip = t < Flip;
            float round = t % Flip;
            Image showing = firstFlip ? _heads : _tails;
            Image other = firstFlip ? _tails : _heads;

            if (round < Air)
            {
                float spin = round / Air;

                // The coin's width follows the spin, flashing the two faces as it turns.
                float face = Mathf.Cos(spin * Turns * 2f * Mathf.PI);

                // Up in an arc and back down.
                Vector2 spot = new Vector2(Rest.x, Rest.y + 0.5f * Mathf.Sin(spin * Mathf.PI) - 0.25f * (1f - spin) * (1f - spin));

                // Width never drops below 0.05, so the coin never vanishes when edge-on.
                Place(face >= 0f ? showing : other, spot, CoinSize, 0f, 1f, Mathf.Max(0.05f, Mathf.Abs(face)));
                Hide(face >= 0f ? other : showing);
                Hide(_twinkle);
                return;
            }

            // It has landed.
            float rest = round - Air;
            float settle = Mathf.Lerp(0.8f, 1f, Spring(Mathf.Clamp01(rest / 0.5f)));   // a small overshoot

            // Fades over the last 0.25 s of each flip (round 1.95 to 2.2), so both flips end
            // blank.
            Place(showing, Rest, CoinSize * settle, 0f, 1f - Phase(round, Loop - Flip - 0.25f, 0.25f));
            Hide(other);

            // A sparkle once it has landed.
            float flash = Phase(rest, 0.1f, 0.5f);

            if (flash > 0f && flash < 1f)
                Place(_twinkle, Shift(Rest, new Vector2(0.17f, 0.15f)), 0.16f * Mathf.Sin(flash * Mathf.PI), flash * 90f);
            else
                Hide(_twinkle);

            // The thud.
            if (rest < 0.15f)
                Shake(0.02f * (1f - rest / 0.15f));
        }
    }
}
