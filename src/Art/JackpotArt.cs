/*
 * Loops a slot machine. Three reels flick through six sprites, then stop on a coin at 0.9, 1.2 and
 * 1.5 seconds. The frame then pulses gold and ten coins fly out on falling arcs. Build caches the
 * symbol sprites once, so Animate only swaps sprite references each frame. All timing comes from
 * the constants, so Loop is 0.9 + 0.9 + 0.9 + 0.1 = 2.8 seconds.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Three reels in a frame flicker through symbols and land on coins one at a time; when
    /// the last one lands the frame flashes gold and a handful of spinning coins bursts out.
    /// </summary>
    public class JackpotArt : CardArtAnimation
    {
        private static readonly string[] Symbols = { "bullet", "skull", "clover", "die_6", "coin_heads", "keg" };
        private static readonly Color Gold = new Color(1f, 0.82f, 0.3f);
        private const int Reels = 3;
        private const int Coins = 10;
        private const float Y = 0.5f;
        private const float ReelSize = 0.2f;
        private const float Gap = 0.24f;
        private const float SpinTime = 0.9f;
        private const float StopEvery = 0.3f;
        private const float BurstTime = 0.9f;

        private Image _frame;
        private readonly Image[] _backs = new Image[Reels];
        private readonly Image[] _symbols = new Image[Reels];
        private readonly Image[] _coins = new Image[Coins];
        /// <summary>
        /// Filled in Build in the same order as Symbols, so a flip index picks the matching sprite.
        /// </summary>
        private readonly Sprite[] _sprites = new Sprite[Symbols.Length];

        protected override float Loop => SpinTime + StopEvery * Reels + BurstTime + 0.1f;

        protected override void Build()
        {
            _frame = Piece("square", new Color(0.35f, 0.1f, 0.15f));
            for (var i = 0; i < Reels; i++)
            {
                _backs[i] = Piece("square", new Color(0.95f, 0.93f, 0.88f));
                _symbols[i] = Piece("coin_heads");
            }
            for (var i = 0; i < Coins; i++) _coins[i] = Piece("coin_heads");
            for (var i = 0; i < Symbols.Length; i++) _sprites[i] = CardArt.Sprite(Symbols[i]);
        }

        protected override void Animate(float t)
        {
            // Time the last reel stops: 0.9 + 0.3 × 2 = 1.5.
            var lands = SpinTime + StopEvery * (Reels - 1);
            var stop = Phase(t, lands, StopEvery);
            // The gold blend grows with stop and flickers fast through the 30-rate sine, which
            // swings between 0.2 and 1 of it.
            Tint(_frame, Color.Lerp(new Color(0.35f, 0.1f, 0.15f), Gold, stop * (0.6f + 0.4f * Mathf.Sin(t * 30f))));
            PlaceBox(_frame, new Vector2(0.5f, Y), new Vector2(Gap * (Reels - 1) + ReelSize + 0.1f, ReelSize + 0.1f), 0f);

            for (var i = 0; i < Reels; i++)
            {
                var at = Shift(new Vector2(0.5f, Y), new Vector2((i - 1) * Gap, 0f));
                PlaceBox(_backs[i], at, new Vector2(ReelSize, ReelSize), 0f);
                // Reel i stops at 0.9 + 0.3i, so at 0.9, 1.2 and 1.5.
                var done = SpinTime + StopEvery * i;
                if (t < done)
                {
                    // blur: flicker through the symbols, dipping as if still moving
                    var flip = (Mathf.FloorToInt(t * 18f) + i * 2) % _sprites.Length;
                    // The i × 2 offset keeps the reels on different symbols while they spin
                    // together; the modulo wraps the index into the six sprites.
                    _symbols[i].sprite = _sprites[flip];
                    // Fraction of the same 18-per-second clock, so each symbol slides down by 0.05
                    // and jumps back every time it changes.
                    var dip = (t * 18f % 1f);
                    Place(_symbols[i], at + new Vector2(0f, 0.05f * (0.5f - dip)), 0.15f, 0f, 0.8f);
                }
                else
                {
                    // Every reel lands on the coin whatever it was showing; Spring drives the
                    // settle scale.
                    _symbols[i].sprite = CardArt.Sprite("coin_heads");
                    var settle = Phase(t, done, 0.25f);
                    Place(_symbols[i], at, 0.15f * Spring(settle));
                }
            }

            // The burst starts 0.1 s after the last reel stops.
            var burst = Phase(t, lands + 0.1f, BurstTime);
            for (var i = 0; i < Coins; i++)
            {
                if (burst <= 0f || burst >= 1f) { Hide(_coins[i]); continue; }
                var angle = (20f + 140f * Hash(i)) * Mathf.Deg2Rad;
                var reach = 0.5f + 0.4f * Hash(i + 20);
                // Dividing the horizontal offset by Aspect keeps the spread in proportion on wider
                // views; the −0.9 burst² term bends each path downward like gravity.
                var arc = new Vector2(0.5f, Y + 0.1f) + new Vector2(
                    Mathf.Cos(angle) * reach * burst / Aspect,
                    Mathf.Sin(angle) * reach * burst - 0.9f * burst * burst);
                Place(_coins[i], arc, 0.08f, burst * 500f * (Hash(i + 40) - 0.5f), 1f - burst * burst);
            }

            // The shake runs only while the last reel is stopping and weakens from 0.015 as stop
            // rises.
            if (stop > 0f && stop < 1f) Shake(0.015f * (1f - stop));
        }
    }
}
