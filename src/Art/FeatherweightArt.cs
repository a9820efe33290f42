/*
 * Loops a player shrinking with a spring over the first 0.5 s and then zipping between set points
 * in four legs of 0.45 s each, with speed streaks behind it. Over the final 0.3 s it grows back.
 * Size, position, tilt and streaks all come from t through the shared leg and along values.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    public class FeatherweightArt : CardArtAnimation
    {
        private const int Lines = 3;
        private const float Y = 0.3f;
        private const float Big = 0.26f;
        private const float Small = 0.17f;
        private const float Shrink = 0.5f;
        private const float Zip = 0.45f;

        private Image _player;
        private Image _twinkle;
        private Image[] _lines;

        protected override float Loop => 2.6f;

        protected override void Build()
        {
            _lines = new Image[Lines];
            for (int k = 0; k < Lines; k++) _lines[k] = Piece("square", Color.white);
            _twinkle = Piece("twinkle");
            _player = Piece("player", PlayerColor);
        }

        protected override void Animate(float t)
        {
            // First it shrinks.
            float a = Phase(t, 0f, Shrink);
            float size = Mathf.Lerp(Big, Small, Spring(a));

            // At the end of the loop it grows back.
            float grow = Phase(t, Loop - 0.3f, 0.3f);
            size = Mathf.Lerp(size, Big, grow);

            // In between it zips back and forth.
            float zip = Mathf.Max(0f, t - Shrink) / Zip;
            // leg is capped at Lines, so spots[leg + 1] never passes the table's fifth entry. The
            // four legs fill 0.5 to 2.3 s, which is exactly when the grow-back starts. At t = 1.2,
            // zip ≈ 1.56, so leg is 1 and along is 0.56, moving from 0.15 toward 0.85.
            int leg = Mathf.Min(Lines, Mathf.FloorToInt(zip));
            float along = Mathf.Clamp01(zip - leg);
            float[] spots = { 0.5f, 0.15f, 0.85f, 0.2f, 0.5f };
            float x = t < Shrink ? 0.5f : Mathf.Lerp(spots[leg], spots[leg + 1], EaseInOut(along));

            // It hops along each leg so the dashes are felt.
            float squash = t < Shrink || t > Loop - 0.3f ? 0f : Mathf.Sin(along * Mathf.PI) * 0.08f;

            bool flying = t >= Shrink && t < Loop - 0.3f;
            // way is the direction of the current leg. It sets the lean and the side the streaks
            // trail on.
            float way = spots[leg + 1] > spots[leg] ? 1f : -1f;
            Place(_player, new Vector2(x, Y + size / 2f + squash), size,
                flying ? -12f * way : 0f, 1f, 1f);

            for (int k = 0; k < Lines; k++)
            {
                // The streaks trail a little behind, and only while it is moving.
                if (!flying || along > 0.85f) { Hide(_lines[k]); continue; }
                // The three streaks are stacked 0.05 apart around the body's centre line.
                float y = Y + size / 2f + squash + (k - 1) * 0.05f;
                PlaceBox(_lines[k], new Vector2(x - way * (0.12f + 0.02f * k), y), new Vector2(0.14f, 0.008f), 0f, 0.6f);
            }

            // The twinkle bursts and fades while the player shrinks.
            float flit = Phase(t, 0f, Shrink);
            if (flit > 0f && flit < 1f)
                Place(_twinkle, new Vector2(0.5f, Y + 0.13f), 0.3f * flit, flit * 90f, 1f - flit);
            else Hide(_twinkle);
        }
    }
}
