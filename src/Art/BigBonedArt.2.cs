/*
 * Plays a looping card-art animation. Build creates one player piece and three heart pieces, and
 * Animate sets them from the time t inside the 3-second loop. The player grows from Small to Big
 * after Inflate, with a short squash wobble, and shrinks back after Deflate. The hearts appear one
 * after another, rise and fade.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// The character swells up 2.5x, then three hearts wobble away before
    /// the loop starts over.
    /// </summary>
    public class BigBonedArt : CardArtAnimation
    {
        private const float Small = 0.24f;
        private const float Big = 0.6f;
        private static readonly Vector2 Center = new Vector2(0.5f, 0.42f);
        // the inflation starts here...
        private const float Inflate = 0.4f;
        // ...and eases back two seconds later
        private const float Deflate = Inflate + 2f;

        private Image _player;
        private Image[] _hearts;

        protected override float Loop => 3f;

        protected override void Build()
        {
            _player = Piece("player", CardArtAnimation.PlayerColor);
            _hearts = new[] { Piece("heart"), Piece("heart"), Piece("heart") };
        }

        protected override void Animate(float t)
        {
            // panting: a quick squash wobble that fades out early in the inflation
            var puff = CardArtAnimation.Spring(CardArtAnimation.Phase(t, Inflate, 0.9f));
            var calm = CardArtAnimation.EaseInOut(CardArtAnimation.Phase(t, Deflate, 0.5f));
            // Mathf.Lerp clamps its factor to 0..1, so any overshoot from Spring stays between
            // Small and Big; once calm reaches 1 the size is back at Small.
            var size = Mathf.Lerp(Small, Big, puff * (1f - calm));
            // The wobble has amplitude 0.1 at 14 rad/s and is gated by two Phase factors; the
            // width and height get opposite signs, so one stretches while the other squashes.
            var panting = 0.1f * Mathf.Sin(t * 14f) * (1f - CardArtAnimation.Phase(t, 0.8f, 0.8f))
                          * CardArtAnimation.Phase(t, Inflate, 0.1f);
            // Moving the center by half the size change gives a vertical offset of -0.08 at Small
            // and 0.1 at Big.
            Place(_player, Shift(Center, new Vector2(0f, (size - Big) / 2f + 0.1f)), size,
                0f, 1f, 1f + panting, 1f - panting);

            for (var i = 0; i < _hearts.Length; i++)
            {
                // The hearts start at 0.9 s, 1.25 s and 1.6 s, and each lasts 1.1 s.
                var p = CardArtAnimation.Phase(t, 0.9f + i * 0.35f, 1.1f);
                if (p <= 0f || p >= 1f)
                {
                    CardArtAnimation.Hide(_hearts[i]);
                    continue;
                }
                // The three hearts start 0.28 apart horizontally (-0.28, 0, 0.28) around the
                // center.
                var from = Shift(Center, new Vector2((i - 1) * 0.28f, 0.1f));
                // Each heart rises 0.45 over its life with a small sideways sine wobble, reaches
                // full size 0.16 at p = 0.25, and its fifth Place argument falls from 1 to 0.
                Place(_hearts[i], Shift(from, new Vector2(0.03f * Mathf.Sin(p * 9f), 0.45f * p)),
                    0.16f * Mathf.Min(1f, p * 4f), 0f, 1f - p, 1f, 1f);
            }
        }
    }
}
