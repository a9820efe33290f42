/*
 * A character runs in from the left, hops up three stone ledges of rising height and lands on the
 * top one, with fading afterimages and a dust puff on landing. PositionAt maps any time to a
 * position and spin. Animate uses it both for the player and, with a time lag, for each
 * afterimage. Loop is the sum of the phases: 0.45 + 0.38*3 + 0.6 = 2.19.
 */
using UnityEngine;

namespace LanroRex.Art
{
    public class ParkourArt : CardArtAnimation
    {
        private const int Ledges = 3;
        private const float Ground = 0.12f;
        private const float Size = 0.14f;
        private const float Run = 0.45f;
        private const float Hop = 0.38f;
        private const float Land = 0.6f;
        /// <summary>
        /// LedgeX and LedgeTop are read by the same index, up to Ledges-1, so each needs at least
        /// Ledges entries.
        /// </summary>
        private static readonly float[] LedgeX = { 0.38f, 0.58f, 0.78f };
        private static readonly float[] LedgeTop = { 0.30f, 0.48f, 0.66f };
        private static readonly Color Stone = new Color(0.55f, 0.5f, 0.45f);

        private UnityEngine.UI.Image _ground;
        private readonly UnityEngine.UI.Image[] _ledges = new UnityEngine.UI.Image[Ledges];
        private readonly UnityEngine.UI.Image[] _trail = new UnityEngine.UI.Image[3];
        private UnityEngine.UI.Image _player, _dust;
        protected override float Loop => Run + Hop * Ledges + Land;

        protected override void Build()
        {
            _ground = Piece("ground");
            for (int i = 0; i < Ledges; i++) _ledges[i] = Piece("square", Stone);
            _dust = Piece("smoke", new Color(0.8f, 0.75f, 0.65f));
            for (int i = 0; i < _trail.Length; i++) _trail[i] = Piece("player", PlayerColor);
            _player = Piece("player", PlayerColor);
        }

        // Returns the position and the spin of the current parkour move.
        private Vector2 PositionAt(float t, out float angle)
        {
            angle = 0f;
            float floor = Ground;
            if (t < Run)
                return new Vector2(Mathf.Lerp(-0.05f, 0.22f, t / Run), floor + Size / 2f);

            // The integer part of u picks the hop and its fraction is the progress within it. For
            // example, t=1.0 gives u=(1.0-0.45)/0.38≈1.45, which is hop 1 at p≈0.45.
            float u = (t - Run) / Hop;
            int leg = Mathf.FloorToInt(u);
            // After the last hop the position is held on the top ledge, and angle stays 0.
            if (leg >= Ledges)
                return new Vector2(LedgeX[Ledges - 1], LedgeTop[Ledges - 1] + Size / 2f);

            float p = u - leg;
            // The first hop starts from where the run ended (x 0.22, on the ground), and each
            // later hop starts from the previous ledge.
            float fromX = leg == 0 ? 0.22f : LedgeX[leg - 1];
            float fromY = leg == 0 ? floor : LedgeTop[leg - 1];
            float x = Mathf.Lerp(fromX, LedgeX[leg], p);
            // The sine adds an arc of height Ground (0.12) at mid-hop on top of the straight line
            // between the two tops.
            float height = Mathf.Lerp(fromY, LedgeTop[leg], p) + floor * Mathf.Sin(p * Mathf.PI);
            // Only the second hop does a full backward flip.
            angle = leg == 1 ? -360f * EaseInOut(p) : 0f;
            return new Vector2(x, height + Size / 2f);
        }

        protected override void Animate(float t)
        {
            PlaceBox(_ground, new Vector2(0.5f, Ground / 2f), new Vector2(Aspect * 1.1f, Ground), 0f, 1f);
            for (int i = 0; i < Ledges; i++)
            {
                float height = LedgeTop[i] - Ground;
                PlaceBox(_ledges[i], new Vector2(LedgeX[i], Ground + height / 2f),
                    new Vector2(Size, height), 0f, 1f);
            }

            float angle;
            Vector2 me = PositionAt(t, out angle);
            // Landing starts once all hops are done, at 1.59, and squash peaks halfway through its
            // 0.25.
            float land = Phase(t, Run + Hop * Ledges, 0.25f);
            float squash = land > 0f && land < 1f ? Mathf.Sin(land * Mathf.PI) : 0f;
            Place(_player, me, Size, angle, 1f, 1f + 0.15f * squash, 1f - 0.15f * squash);

            // Afterimages trail behind while we're moving
            for (int i = 0; i < _trail.Length; i++)
            {
                float lag = (i + 1) * 0.05f;
                // An afterimage is hidden if its lagged time would be negative or once landing is
                // over. The lags are 0.05, 0.1 and 0.15, and the opacities 0.25, about 0.17 and
                // about 0.08.
                if (t - lag < 0f || land >= 1f) { Hide(_trail[i]); continue; }
                float trailAngle;
                Vector2 pos = PositionAt(t - lag, out trailAngle);
                Place(_trail[i], pos, Size, trailAngle, 0.25f * (1f - i / 3f));
            }

            // Dust appears only while the player is squashing, below its feet and stretched wide.
            if (squash > 0f)
                Place(_dust, me - new Vector2(0f, Size / 2f), 0.1f, 0f, 0.6f * squash,
                    1.8f, 0.5f);
            else
                Hide(_dust);
        }
    }
}
