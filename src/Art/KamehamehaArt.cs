/*
 * Loops a charge, a beam and a recovery: 1.4 + 0.9 + 0.9 = 3.2 seconds. The ball grows in the left
 * player's hand during the charge and stays full size while the beam fires. The beam is three
 * stacked boxes of the same length, starting at the hand. The opponent's position, spin and
 * visibility come from separate phases, so they are knocked away early and come back near the end.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// A glowing ball gathers in your hand; you charge and let it go, a wide pale-blue beam
    /// runs across and out. The opponent behind the wall is blown away, fades, and drifts back.
    /// </summary>
    public class KamehamehaArt : CardArtAnimation
    {
        private static readonly Color Blue = new Color(0.35f, 0.75f, 1f);
        private static readonly Color Gold = new Color(1f, 0.85f, 0.35f);
        private static readonly Color Wall = new Color(0.45f, 0.45f, 0.5f);
        private static readonly Vector2 Left = new Vector2(0.14f, 0.35f);
        private static readonly Vector2 Right = new Vector2(0.84f, 0.35f);
        private const float Charge = 1.4f;
        private const float Beam = 0.9f;
        private const float PlayerSize = 0.2f;

        private Image _wall;
        private Image _left;
        private Image _right;
        private Image _glow;
        private Image _body;
        private Image _core;
        private Image _ball;

        protected override float Loop => Charge + Beam + 0.9f;

        protected override void Build()
        {
            _wall = Piece("square", Wall);
            _left = Piece("player", PlayerColor);
            _right = Piece("player", EnemyColor);

            _glow = Piece("square", Gold);
            _body = Piece("square", Blue);
            _core = Piece("square", Color.white);
            _ball = Piece("orb", Blue);
        }

        protected override void Animate(float t)
        {
            PlaceBox(_wall, new Vector2(0.5f, 0.38f), new Vector2(0.05f, 0.45f), 0f);
            Place(_left, Left, PlayerSize);
            var hand = Shift(Left, new Vector2(0.17f, 0.02f));

            var gather = Phase(t, 0f, Charge);
            var fire = Phase(t, Charge, Beam);
            var firing = t >= Charge && t < Charge + Beam;

            // (gather − 0.6) / 0.4 turns the last 40% of the charge into a 0–1 blend; at gather
            // 0.8 the ball is halfway to gold.
            Tint(_ball, Color.Lerp(Blue, Gold, Mathf.Clamp01((gather - 0.6f) / 0.4f)));
            // During the charge the size grows from 0.08 to 0.30; while firing it holds at 0.32.
            var size = firing ? 0.32f : 0.08f + 0.22f * gather;
            if (t < Charge + Beam)
            {
                Place(_ball, hand, size * (1f + 0.08f * Mathf.Sin(t * 40f)));
                // The hand trembles only in the late charge, and harder as gather rises.
                if (gather > 0.6f && !firing) Shake(0.004f * gather);
            }
            else Hide(_ball);

            if (firing)
            {
                // punches out fast, then thins away
                var punch = Mathf.Min(Mathf.Clamp01(fire / 0.1f), Mathf.Clamp01((1f - fire) / 0.25f));
                // punch rises over the first 10% of the beam and falls over the last 25%. Min of
                // the two ramps gives a flat top at 1 between them; at fire 0.5, for example, both
                // ramps are 1.
                var thick = 0.2f * punch * (1f + 0.08f * Mathf.Sin(t * 50f));
                var len = 1.2f * Aspect;
                // Centring the box half its length ahead of the hand puts its left edge at the
                // hand.
                var beamAt = Shift(hand, new Vector2(len / 2f, 0f));
                PlaceBox(_glow, beamAt, new Vector2(len, thick * 1.5f), 0f, 0.5f);
                PlaceBox(_body, beamAt, new Vector2(len, thick), 0f);
                PlaceBox(_core, beamAt, new Vector2(len, thick * 0.4f), 0f);
                Shake(0.01f);
            }
            else
            {
                Hide(_glow);
                Hide(_body);
                Hide(_core);
            }

            // the opponent is knocked away spinning as the beam starts, fades out, and returns at the end of the loop
            var hit = Phase(t, Charge + 0.05f, 0.6f);
            // The return starts 0.4 s before Loop, at 2.8 s.
            var crash = Phase(t, Loop - 0.4f, 0.4f);
            // The knock-back offset of (0.5, 0.15) is eased in by hit, then crash pulls the
            // opponent back toward Right.
            var flown = Vector2.Lerp(Vector2.Lerp(Right, Shift(Right, new Vector2(0.5f, 0.15f)), EaseOut(hit)), Right, crash);
            // Until crash begins, visibility falls starting at 1.85 s, halfway through the beam.
            // Once crash is positive, the opponent fades back in as they return.
            var kept = crash > 0f ? crash : 1f - Phase(t, Charge + Beam * 0.5f, 0.2f);
            Place(_right, flown, PlayerSize, -hit * 300f, kept);
        }
    }
}
