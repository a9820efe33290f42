using LanroRex.Cards;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// BORROWED TIME: a skull shows while the player is out; once back,
    /// a stopwatch appears and the bar refills, then drains with the
    /// glow and the watch shaking faster until it runs out and the
    /// skull returns.
    /// </summary>
    public class BorrowedTimeArt : CardArtAnimation
    {
        private static readonly Vector2 Me = new Vector2(0.5f, 0.32f);
        private static readonly Color Green = new Color(0.35f, 0.9f, 0.4f);
        private static readonly Color Red = new Color(0.9f, 0.2f, 0.25f);
        private const float Size = 0.34f;

        /// <summary>
        /// Seconds into the loop; the order Fall &lt; Back &lt; DrainStart &lt; DrainEnd &lt; Loop
        /// must hold.
        /// </summary>
        private const float Fall = 0.50f;         // the player is out
        private const float Back = 0.90f;         // back in, the bar refills
        private const float DrainStart = 1.10f;   // the bar starts to drain
        private const float DrainEnd = 3.80f;     // and runs out

        protected override float Loop => 4.5f;

        private Image _glow, _player, _skull, _watch, _barBack, _bar;

        protected override void Build()
        {
            _glow = Piece("disc", Red);
            _player = Piece("player", PlayerColor);
            _skull = Piece("skull");
            _watch = Piece("stopwatch");
            _barBack = Piece("square", new Color(0.15f, 0.15f, 0.18f));
            _bar = Piece("square", Green);
        }

        protected override void Animate(float t)
        {
            // how much charge is left in the bar
            float charge = t < Fall
                ? Mathf.Lerp(0.3f, 0f, Phase(t, 0.2f, 0.15f))
                : t < Back ? 0f
                : t < DrainStart ? Phase(t, Back, 0.15f)
                : 1f - Phase(t, DrainStart, DrainEnd - DrainStart);

            // The two flags never overlap. Before Fall neither holds, so the player shows with no
            // glow, watch or skull.
            bool inZone = t >= Back && t < DrainEnd;
            bool outside = (t >= Fall && t < Back) || t >= DrainEnd;

            // the pulse quickening as the charge drains
            float warn = inZone ? 1f - charge : 0f;
            // The pulse frequency rises from 8 to 30 as the charge drains.
            float crack = inZone ? 0.5f + 0.5f * Mathf.Sin((t - Back) * Mathf.Lerp(8f, 30f, warn)) : 0f;

            // the player, dimmed while out
            Place(_player, Me, Size, 0f, outside ? 0.35f : 1f);

            // the glow, pulsing with the charge
            if (inZone) Place(_glow, Me, Size * (1.5f + 0.15f * crack), 0f, Mathf.Lerp(0.15f, 0.5f, crack));
            else Hide(_glow);

            // the skull while the player is out
            if (outside)
            {
                // Time since the player last went out, so the skull pops in afresh each time,
                // reaching full size in 0.12s.
                float f = t >= DrainEnd ? t - DrainEnd : t - Fall;
                Place(_skull, Shift(Me, new Vector2(0f, 0.02f)),
                    0.22f * Mathf.Min(1f, f / 0.12f));
            }
            else Hide(_skull);

            // the stopwatch, popping in on return, shaking as it drains
            if (inZone)
            {
                float grow = Phase(t, Back, 0.15f);
                // Tilts the watch up to ±12, with the rate rising from 6 to 20 as the charge
                // drains.
                float shake = Mathf.Sin((t - Back) * Mathf.Lerp(6f, 20f, warn)) * 12f;
                Place(_watch, Shift(Me, new Vector2(0f, Size / 2f + 0.16f)),
                    0.20f * grow * (1f + 0.08f * crack), shake);
            }
            else Hide(_watch);

            // the bar, full after the refill and emptying over the drain
            const float Gap = 0.06f, BarWidth = 0.42f;
            Vector2 barAt = Shift(Me, new Vector2(0f, Size / 2f + Gap));
            float width = BarWidth / Aspect;

            PlaceBox(_barBack, barAt, new Vector2(BarWidth, 0.05f));
            // The fill is kept against the bar's left edge, so it empties toward the left and has
            // zero width at charge 0.
            PlaceBox(_bar, new Vector2(barAt.x - width / 2f + width * charge / 2f, barAt.y),
                new Vector2(BarWidth * charge, 0.05f));
            // Outside the zone the bar is red while any charge is left (the opening 0.35s) and
            // green once it is empty.
            Tint(_bar, inZone ? Color.Lerp(Red, Green, charge) : charge > 0f ? Red : Green);
        }
    }
}
