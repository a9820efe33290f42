/*
 * Animates a fate-choosing card. Three cards rise out from behind the player and fan out at an
 * angle. They turn over one after another to show gold, and then the side cards fade while the
 * middle one lifts and grows. Build creates the pieces once, and Animate sets every piece from the
 * loop time t alone, so any frame can be drawn without the ones before it.
 */
using UnityEngine;

namespace LanroRex.Art
{
    public class ChooseYourFateArt : CardArtAnimation
    {
        private static readonly Vector2 Hero = new Vector2(0.5f, 0.18f);
        private static readonly Vector2 Fan = new Vector2(0.5f, 0.58f);
        private static readonly Color Gold = new Color(1.00f, 0.82f, 0.25f);

        private readonly UnityEngine.UI.Image[] _cards = new UnityEngine.UI.Image[3];
        private UnityEngine.UI.Image _hero;
        private UnityEngine.UI.Image _sparkle;

        protected override float Loop => 4.0f;

        protected override void Build()
        {
            _hero = Piece("player", PlayerColor);
            for (var i = 0; i < _cards.Length; i++) _cards[i] = Piece("card");
            _sparkle = Piece("twinkle", new Color(1f, 0.95f, 0.7f));
        }

        protected override void Animate(float t)
        {
            // The player, fading out with everything at the end of the loop.
            var open = Phase(t, 3.5f, 0.4f);
            // open rises over 0.4 starting at 3.5 of the 4.0 loop, and the hero and card alphas
            // are all multiplied by 1 - open.
            Place(_hero, Hero, 0.24f, 0, 1 - open);

            // The cards fan out, then the middle one is picked.
            const float spread = 2.3f, hold = 0.5f;
            // fan starts at 2.3 and runs for 0.5; it straightens the tilt, drops the side cards
            // and lifts the middle card.
            var fan = EaseInOut(Phase(t, spread, hold));
            const float size = 0.30f;

            for (var i = 0; i < _cards.Length; i++)
            {
                var pos = i - 1; // -1 left, 0 middle, 1 right
                // Cards ride out from behind the hero.
                var grow = EaseOut(Phase(t, 0.1f + 0.12f * i, 0.35f));
                // Cards 0, 1 and 2 start growing at 0.1, 0.22 and 0.34, so they come out left to
                // right, each rising from 0.25 below the fan spot as it spreads 0.22 to its side.
                var at = Shift(Fan, new Vector2(pos * 0.22f * grow, -0.25f * (1 - grow) - Mathf.Abs(pos) * 0.03f));
                // The left card tilts +12 degrees and the right one -12, and the middle gets none;
                // the tilt goes back to 0 as fan reaches 1.
                var rot = -pos * 12f * grow * (1 - fan);

                // Each card turns over in turn and shows gold.
                var t2 = Phase(t, 0.8f + 0.35f * i, 0.3f);
                // w = |cos(pi × t2)| is 1 at t2 = 0, 0 at t2 = 0.5 and 1 again at t2 = 1, so the
                // card narrows to an edge and widens again; the tint swaps at that edge so the
                // change is hidden.
                var w = Mathf.Abs(Mathf.Cos(t2 * Mathf.PI));
                Tint(_cards[i], t2 >= 0.5f ? Gold : Color.white);

                var a = grow * (1 - open);
                // Only the middle card (pos 0) stays, rising by 0.08 and growing to 0.30 × 1.15 =
                // 0.345, while the side cards' alpha is scaled down by 1 - fan.
                if (pos == 0) at = Shift(at, new Vector2(0, 0.08f * fan));
                else a *= 1 - fan;
                var s = pos == 0 ? size * (1 + 0.15f * fan) : 0.26f;
                Place(_cards[i], at, s, rot, a, w);
            }

            // The sparkle starts 0.4 after the fan begins and shows only while flip is strictly
            // between 0 and 1, with its size following a sine hump that is zero at both ends.
            var flip = Phase(t, spread + 0.4f, 0.45f);
            if (flip > 0 && flip < 1)
                Place(_sparkle, Shift(Fan, new Vector2(0.12f, 0.2f)), 0.26f * Mathf.Sin(flip * Mathf.PI), flip * 90f);
            else
                Hide(_sparkle);
        }
    }
}
