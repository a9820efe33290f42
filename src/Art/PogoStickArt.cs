/*
 * A character bounces on a pogo spring in three hops of growing height, while a bullet swoops down
 * and back up beside it and sparks where it bottoms out. Animate works out the hop index and the
 * progress within the hop from t, then stacks the spring and the player on the current height. The
 * bullet and sparks use their own time windows. Loop is 0.55*3 + 0.25 = 1.9, and the last 0.25
 * rests on the ground.
 */
using UnityEngine;

namespace LanroRex.Art
{
    public class PogoStickArt : CardArtAnimation
    {
        private const float Ground = 0.12f;
        private const float Size = 0.17f;
        private const float X = 0.32f;
        private const float Hop = 0.55f;
        private const float SpringH = 0.1f;
        private static readonly float[] Heights = { 0.12f, 0.22f, 0.34f };

        private UnityEngine.UI.Image _ground, _spring, _player, _bullet, _spark;
        protected override float Loop => Hop * Heights.Length + 0.25f;

        protected override void Build()
        {
            _ground = Piece("ground");
            _spring = Piece("spring");
            _player = Piece("player", PlayerColor);
            _bullet = Piece("bullet", new Color(1f, 0.9f, 0.4f));
            _spark = Piece("spark", new Color(1f, 0.9f, 0.5f));
        }

        protected override void Animate(float t)
        {
            PlaceBox(_ground, new Vector2(0.5f, Ground / 2f), new Vector2(Aspect * 1.1f, Ground), 0f, 1f);

            // The index is clamped to the last hop so the rest period after the third hop never
            // reads past Heights.
            int hop = Mathf.Min(Heights.Length - 1, Mathf.FloorToInt(t / Hop));
            // During the rest period p is fixed at 1.
            float p = t < Hop * Heights.Length ? (t - hop * Hop) / Hop : 1f;
            // Squash at the start of each hop, then lift off
            float lift = Mathf.Clamp01((p - 0.15f) / 0.85f);
            // This parabola is 0 when lift is 0 or 1 and peaks at Heights[hop] when lift is 0.5.
            // For example, hop 2 at p=0.575 reaches 0.34.
            float height = 4f * lift * (1f - lift) * Heights[hop];
            // Squash rises and falls during the first 15% of each hop, before lift starts.
            float squash = p < 0.15f ? Mathf.Sin(p / 0.15f * Mathf.PI) : 0f;
            if (t >= Hop * Heights.Length)
            {
                height = 0f;
                squash = 0f;
            }

            // At full squash the spring shrinks to 55% of SpringH, and the player rides on top of
            // it.
            float spring = SpringH * (1f - 0.45f * squash);
            float baseY = Ground + height;
            PlaceBox(_spring, new Vector2(X, baseY + spring / 2f),
                new Vector2(0.09f, spring), 0f, 1f);
            Place(_player, new Vector2(X, baseY + spring + Size / 2f - 0.01f), Size, 0f, 1f,
                1f + 0.15f * squash, 1f - 0.15f * squash);

            // A bullet dips down and arcs back up
            float vault = Phase(t, 0.1f, 0.9f);
            Vector2 start = new Vector2(0.52f, 0.85f), apex = new Vector2(0.72f, 0.14f),
                end = new Vector2(0.95f, 0.8f);
            if (vault > 0f && vault < 1f)
            {
                Vector2 at = vault < 0.5f
                    ? Vector2.Lerp(start, apex, vault * 2f)
                    : Vector2.Lerp(apex, end, vault * 2f - 1f);
                Vector2 dir = vault < 0.5f ? apex - start : end - apex;
                // The horizontal part of dir is scaled by Aspect before the angle is taken, so the
                // bullet points along the leg it is travelling.
                Place(_bullet, at, 0.05f, Mathf.Atan2(dir.y, dir.x * Aspect) * Mathf.Rad2Deg,
                    1f, 1.6f);
            }
            else
                Hide(_bullet);

            // Sparks where the bullet bottoms out
            float wreck = Phase(t, Hop, 0.12f);
            // The bullet reaches the apex at 0.1+0.9/2 = 0.55, which is Hop, so the sparks start
            // exactly there.
            if (wreck > 0f && wreck < 1f)
                Place(_spark, apex + new Vector2(0f, 0.02f), 0.08f, t * 600f, 1f - wreck);
            else
                Hide(_spark);
        }
    }
}
