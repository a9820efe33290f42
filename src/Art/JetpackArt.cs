/*
 * Moves the player through a hop, a powered flight and a fall, all worked out from upAt, the time
 * since 0.3 s into the loop. The flame shows only while the flight is under way. Loop is 0.45 +
 * 1.1 + 0.6 + 0.7 = 2.85 seconds.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// The player hops, the jetpack flames on to carry them up and across, then they drop
    /// back down with the flame off.
    /// </summary>
    public class JetpackArt : CardArtAnimation
    {
        private Image _ground;
        private Image _me;
        private Image _pack;
        private Image _flame;
        private const float Ground = 0.18f;
        private const float Jump = 0.45f;
        private const float Fly = 1.1f;
        private const float Fall = 0.6f;

        protected override float Loop => Jump + Fly + Fall + 0.7f;

        protected override void Build()
        {
            _ground = Piece("square", new Color(0.35f, 0.35f, 0.4f));
            _flame = Piece("flame");
            _pack = Piece("jetpack");
            _me = Piece("player", PlayerColor);
        }

        protected override void Animate(float t)
        {
            PlaceBox(_ground, new Vector2(0.5f, Ground - 0.05f), new Vector2(2f, 0.1f), 0f);

            var x = 0.25f;
            var y = 0.3f;
            var flying = false;
            var upAt = t - 0.3f;
            if (upAt > 0f)
            {
                // a hop that eases out at the top, then the pack takes over
                var push = Phase(upAt, 0f, Jump);
                // An ease-out curve, 0.22 × (1 − (1 − push)²), so the hop rises fast and slows
                // near its 0.22 peak.
                y += 0.22f * (1f - (1f - push) * (1f - push));
                var on = Phase(upAt, Jump, Fly);
                // The flame needs on strictly between 0 and 1, so it is off before the flight
                // starts and after it ends.
                flying = on > 0f && on < 1f;
                y += 0.25f * on;
                x += 0.4f * on;
                // 1.55 is Jump + Fly, so the fall begins as the flight ends. It takes away up to
                // the 0.22 + 0.25 = 0.47 gained, speeding up as it goes.
                var fall = Phase(upAt, 1.55f, Fall);
                y -= 0.47f * fall * fall;
                x += 0.1f * fall;
            }
            var at = new Vector2(x, y);
            var packAt = Shift(at, new Vector2(-0.13f, -0.01f));
            Place(_pack, packAt, 0.17f, 8f);
            Place(_me, at, 0.24f);

            if (flying)
            {
                var flicker = 1f + 0.25f * Mathf.Sin(t * 45f);
                Place(_flame, Shift(packAt, new Vector2(0f, -0.1f - 0.04f * flicker)), 0.13f * flicker);
            }
            else Hide(_flame);
        }
    }
}
