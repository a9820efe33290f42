/*
 * Animates a coin flip that plays twice per 4.4 loop: it lands heads in the first 2.2 and tails in
 * the second. In each half, the first 1.1 is a spinning hop, and the rest is a springy settle, a
 * glint and a fade. The spin is drawn by showing whichever face is toward the viewer and squeezing
 * its width, while the other face is hidden.
 */
using UnityEngine;

namespace LanroRex.Art
{
    public class CoinFlipArt : CardArtAnimation
    {
        private const float Flip = 2.2f;
        private const float Air = 1.1f;
        private const float CoinSize = 0.42f;
        private const float Turns = 4f;
        private static readonly Vector2 Rest = new Vector2(0.5f, 0.42f);

        private UnityEngine.UI.Image _heads;
        private UnityEngine.UI.Image _tails;
        private UnityEngine.UI.Image _twinkle;

        protected override float Loop => 4.4f;

        protected override void Build()
        {
            _heads = Piece("coin_heads");
            _tails = Piece("coin_tails");
            _twinkle = Piece("twinkle", new Color(1f, 0.95f, 0.6f));
        }

        protected override void Animate(float t)
        {
            // t % Flip restarts the hop at 2.2, and heads picks which face it ends on.
            var heads = t < Flip;
            var cycle = t % Flip;
            var face = heads ? _heads : _tails;
            var back = heads ? _tails : _heads;

            if (cycle < Air)
            {
                // In the air: four turns, hopping up and catching on the way down.
                var type = cycle / Air;
                // spin = cos(4 × 2π × type) gives four full turns; when it goes negative the back
                // face is shown, and the width never drops below 0.05, so the coin never vanishes
                // edge on.
                var spin = Mathf.Cos(type * Turns * 2 * Mathf.PI);
                var pos = new Vector2(Rest.x, Rest.y + 0.5f * Mathf.Sin(type * Mathf.PI) - 0.25f * (1 - type) * (1 - type));
                Place(spin >= 0 ? face : back, pos, CoinSize, 0, 1f, Mathf.Max(0.05f, Mathf.Abs(spin)));
                Hide(spin >= 0 ? back : face);
                Hide(_twinkle);
                return;
            }

            // Landed: settle into a squash, hold, then blink away.
            var rest = cycle - Air;
            // settle springs the size from 0.8 back to 1 over the first 0.5 after landing, which
            // gives the squash.
            var settle = Mathf.Lerp(0.8f, 1f, Spring(Mathf.Clamp01(rest / 0.5f)));
            // The coin fades from cycle 1.95, which leaves 0.25 before the 2.2 restart.
            Place(face, Rest, CoinSize * settle, 0, 1 - Phase(cycle, 1.95f, 0.25f));
            Hide(back);

            // A glint as the coin settles.
            var w = Phase(rest, 0.1f, 0.5f);
            if (w > 0 && w < 1)
                Place(_twinkle, Shift(Rest, new Vector2(0.17f, 0.15f)), 0.16f * Mathf.Sin(w * Mathf.PI), w * 90f);
            else
                Hide(_twinkle);

            // A small shake on landing.
            if (rest < 0.15f) Shake(0.02f * (1 - rest / 0.15f));
        }
    }
}
