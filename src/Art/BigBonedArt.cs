using LanroRex.Cards;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Big-boned: you inflate larger, bouncing as you grow, wobble like
    /// jelly, then shrink back to your real size - with hearts drifting
    /// away as your health regenerates.
    /// </summary>
    public class BigBonedArt : CardArtAnimation
    {
        private const float Small = 0.24f;
        private const float Big = 0.60f;
        /// <summary>
        /// Inflate starts the 0.9s grow. Deflate starts the 0.5s shrink, which ends at 2.9s, before
        /// the 3.0s loop.
        /// </summary>
        private const float Inflate = 0.4f;
        private const float Deflate = 2.4f;

        private static readonly Vector2 Center = new Vector2(0.5f, 0.42f);

        protected override float Loop => 3.0f;

        private Image _player;
        private Image[] _hearts;

        protected override void Build()
        {
            _player = Piece("player", PlayerColor);
            _hearts = new[] { Piece("heart"), Piece("heart"), Piece("heart") };
        }

        protected override void Animate(float t)
        {
            // Grow with a bouncy overshoot, hold huge, then jelly back to normal
            float grow = Spring(Phase(t, Inflate, 0.9f));
            float back = EaseInOut(Phase(t, Deflate, 0.5f));
            // Once back reaches 1, the size returns to Small whatever overshoot Spring left in
            // grow.
            float s = Mathf.Lerp(Small, Big, grow * (1f - back));

            // Jelly wobble that settles, riding the inflation
            float wobble = 0.10f * Mathf.Sin(t * 14f) * (1f - Phase(t, 0.8f, 0.8f)) * Phase(t, Inflate, 0.1f);
            // Offsetting by half of (s - Big) keeps the bottom edge fixed at 0.42 + 0.1 - 0.30 =
            // 0.22 while the size changes.
            Place(_player, Shift(Center, new Vector2(0f, (s - Big) / 2f + 0.1f)),
                s, 0f, 1f, 1f + wobble, 1f - wobble);

            // Hearts drift away as health regenerates
            for (int i = 0; i < _hearts.Length; i++)
            {
                // The hearts start at 0.9s, 1.25s and 1.6s, each lasts 1.1s, and the last is gone
                // by 2.7s.
                float delay = 0.9f + i * 0.35f;
                float h = Phase(t, delay, 1.1f);
                if (h <= 0f || h >= 1f) { Hide(_hearts[i]); continue; }
                Vector2 start = Shift(Center, new Vector2((i - 1) * 0.28f, 0.1f));
                Place(_hearts[i], Shift(start, new Vector2(0.03f * Mathf.Sin(h * 9f), 0.45f * h)),
                    0.16f * Mathf.Min(1f, h * 4f), 0f, 1f - h);
            }
        }
    }
}
