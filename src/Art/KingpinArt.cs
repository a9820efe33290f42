/*
 * Loops a four-second scene of a swaying player under a spotlight and a pulsing gold glow, with
 * three cards springing out in a fan above him and seven coins falling across the card. Build
 * creates every piece, and Animate places each of them from the loop time t alone, so no position
 * carries over from one call to the next.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    // Gold coins, three cards, and thieving purple: the lone profiteer.
    public class KingpinArt : CardArtAnimation
    {
        /// <summary>
        /// Anchor shared by the glow, the card fan and the hero, in unit-square coordinates.
        /// </summary>
        private static readonly Vector2 Hero = new Vector2(0.5f, 0.22f);
        private static readonly Color Purple = new Color(0.78f, 0.49f, 1f);
        private static readonly Color Gold = new Color(1f, 0.82f, 0.25f);
        private const int Coins = 7;

        private readonly Image[] _cards = new Image[3];
        /// <summary>
        /// Sized by Coins, so the loops in Build and Animate cover the same count.
        /// </summary>
        private readonly Image[] _coins = new Image[Coins];
        private Image _light;
        private Image _glow;
        private Image _hero;

        protected override float Loop => 4f;

        protected override void Build()
        {
            _light = Piece("spotlight", Purple);
            _glow = Piece("orb", Gold);
            for (var i = 0; i < _cards.Length; i++)
                _cards[i] = Piece("card", i == 1 ? Gold : Purple);
            for (var i = 0; i < Coins; i++)
                _coins[i] = Piece("coin_heads");
            _hero = Piece("player", PlayerColor);
        }

        protected override void Animate(float t)
        {
            Place(_light, new Vector2(0.5f, 0.45f), 0.9f, 0f, 0.35f);
            Place(_glow, Hero, 0.42f, 0f, 0.3f + 0.1f * Mathf.Sin(t * 4f));

            for (var i = 0; i < _cards.Length; i++)
            {
                // Each card starts 0.25 later than the one before: at 0.2, 0.45 and 0.7.
                var show = Spring(Phase(t, 0.2f + 0.25f * i, 0.5f));
                // Gives +25, 0 and −25 degrees for i = 0, 1 and 2, scaled by show so the fan opens
                // from closed.
                var fan = (1 - i) * 25f * show;
                var at = Hero + Rotate(new Vector2(0f, 0.36f * show), fan);
                // the middle card flips once, turning to its purplish back
                if (i == 1)
                {
                    var flip = Phase(t, 2.4f, 0.6f);
                    // Width |cos(flip·π)| runs 1 → 0 at flip 0.5 → 1, and the tint swaps at that
                    // edge-on point; the 0.05 floor keeps a sliver visible.
                    var w = Mathf.Abs(Mathf.Cos(flip * Mathf.PI));
                    Place(_cards[i], at, 0.24f * Mathf.Max(0.05f, w), fan, show);
                    Tint(_cards[i], flip < 0.5f ? Gold : Color.Lerp(Purple, Gold, 0.5f));
                }
                else Place(_cards[i], at, 0.22f, fan, show);
            }

            // coins drift down past him and fade: the money is moving
            for (var i = 0; i < Coins; i++)
            {
                // Hash(i) offsets each coin's cycle so they fall staggered rather than together.
                var rise = Mathf.Repeat(t * 0.35f + Hash(i), 1f);
                var at = new Vector2(0.1f + 0.8f * Hash(i + 20), 1.05f - 1.1f * rise);
                // Opacity holds at 0.9 until rise ≈ 0.67, then fades to zero at the bottom. The
                // spin direction and speed come from the sign and size of Hash(i + 40) − 0.5.
                Place(_coins[i], at, 0.07f, t * 200f * (Hash(i + 40) - 0.5f), Mathf.Clamp01((1f - rise) * 3f) * 0.9f);
            }

            var sway = 0.01f * Mathf.Sin(t * 3f);
            Place(_hero, Shift(Hero, new Vector2(0f, sway)), 0.26f, 0f);
        }
    }
}
