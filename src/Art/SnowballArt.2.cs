/*
 * Rolls a snowball from x = -0.1 to 1.15 over Roll while it grows, then fades it out over 0.3. The
 * ball's rotation comes from the distance travelled divided by its radius, so the spin tracks the
 * ball's movement. Three twinkles reuse the same roll formula to appear just behind where the ball
 * was when each of their steps began.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>A snowball rolls across a snowy patch, spinning as it grows and dusting up
    /// sparkles of snow behind it.</summary>
    public class SnowballArt : CardArtAnimation
    {
        private static readonly Vector2 Ground = new(0.5f, 0.1f);
        private static readonly Color Snow = new(0.88f, 0.93f, 1f);
        private const float GroundSize = 0.26f;
        private const float Roll = 2.8f;
        private const float StartSize = 0.12f;
        private const float EndSize = 0.55f;

        private Image _ground;
        private Image _ball;
        private Image[] _sparkles;

        protected override float Loop => 3.2f;
        private float GroundTop => Ground.y + GroundSize * 0.5f - GroundSize / 9f;

        protected override void Build()
        {
            _ground = Piece("ground", Snow);
            _sparkles = new[] { Piece("twinkle"), Piece("twinkle"), Piece("twinkle") };
            _ball = Piece("snowball");
        }

        protected override void Animate(float t)
        {
            Place(_ground, Ground, GroundSize);

            var roll = Phase(t, 0f, Roll);
            // Growing with roll² keeps the early growth slow: at roll 0.5 the size is 0.12 + 0.43
            // * 0.25 = 0.2275.
            var size = Mathf.Lerp(StartSize, EndSize, roll * roll);
            var x = Mathf.Lerp(-0.1f, 1.15f, roll);
            // The centre sits one radius above GroundTop, so the ball stays on the surface as it
            // grows.
            var at = new Vector2(x, GroundTop + size * 0.5f);
            // The distance from the start x of -0.1 is scaled by Aspect, divided by the radius and
            // converted to degrees.
            var angle = -(x + 0.1f) * Aspect / (size * 0.5f) * Mathf.Rad2Deg;
            Place(_ball, at, size, angle, 1f - Phase(t, Roll, 0.3f));

            // Snow kicks up at the back of the roll.
            for (var i = 0; i < _sparkles.Length; i++)
            {
                var time = t * 3f + i / 3f;
                var step = Mathf.FloorToInt(time);
                var p = time - step;
                // Time runs at 3 per unit of t, so step / 3 converts a step back to t. Each puff
                // takes the ball's x at that moment and sits 0.08 behind it, plus 0.1 times a Hash
                // value.
                var sx = Mathf.Lerp(-0.1f, 1.15f, Phase(step / 3f, 0f, Roll)) - 0.08f
                    - Hash(step * 7 + i) * 0.1f;
                Vector2 puff = new(sx, GroundTop + 0.03f + Hash(step * 11 + i) * StartSize);
                Place(_sparkles[i], puff, 0.1f * Mathf.Sin(p * Mathf.PI), p * 90f);
            }
        }
    }
}
