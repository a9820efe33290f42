/*
 * After the player's shot, the potato hops in an arc from above the player to above the enemy. It
 * then jitters, tints redder and sparks faster as its fuse runs, until at Boom it is swapped for
 * an explosion on the enemy that grows, fades and shakes the view.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Hot Potato: a shot sends the potato hopping over to the enemy, it shakes and sparks faster, then explodes on them.
    /// </summary>
    public class HotPotatoArt : CardArtAnimation
    {
        private static readonly Vector2 Left = new Vector2(0.22f, 0.25f);
        private static readonly Vector2 Right = new Vector2(0.78f, 0.25f);
        private const float PlayerSize = 0.22f, BombSize = 0.16f, Above = 0.21f;
        private const float Shot = 0.6f, ShotTime = 0.3f;
        private const float Hop = 0.45f;
        private const float Boom = 2.3f;

        private Image _left, _right, _bullet, _bomb, _spark, _boom;
        protected override float Loop => 3.0f;

        protected override void Build()
        {
            _left = Piece("player", PlayerColor);
            _right = Piece("player", EnemyColor);
            _bullet = Piece("bullet", PlayerColor);
            _bomb = Piece("potato");
            _spark = Piece("spark");
            _boom = Piece("boom");
        }

        protected override void Animate(float t)
        {
            Place(_left, Left, PlayerSize);
            Place(_right, Right, PlayerSize);

            // the shot that pushed the potato
            float shot = Phase(t, Shot, ShotTime);
            if (shot > 0f && shot < 1f)
                Place(_bullet, Vector2.Lerp(Left + new Vector2(0.08f, 0f), Right - new Vector2(0.06f, 0f), shot), 0.06f);
            else Hide(_bullet);

            Vector2 a = Left + new Vector2(0f, Above), b = Right + new Vector2(0f, Above);
            // The hop begins at 0.9 s, as the shot arrives, and ends at 1.35 s; the sine lifts the
            // potato up to 0.25 at mid-hop, and hop * 360 below turns it once.
            float hop = Phase(t, 0.9f, Hop);
            Vector2 bomb = Vector2.Lerp(a, b, EaseInOut(hop)) + new Vector2(0f, 0.25f * Mathf.Sin(hop * Mathf.PI));

            // The fuse starts when the hop ends and reaches 1 at 2.3 s, exactly Boom, so the
            // jitter, red tint and spark rate peak as it explodes.
            float fuse = Phase(t, 1.35f, 0.95f); // ticks faster and redder as it nears

            if (t < Boom)
            {
                // The jitter draws a new random offset every frame, so unlike the other pieces the
                // potato's position cannot be recomputed from t; the offset is zero until the fuse
                // starts.
                bomb += Random.insideUnitCircle * 0.012f * fuse; // it starts to shake
                Place(_bomb, bomb, BombSize, Mathf.Sin(t * 8f) * 8f + hop * 360f);
                Tint(_bomb, Color.Lerp(Color.white, new Color(1f, 0.35f, 0.25f), fuse));

                // the sparking grows
                float spark = Mathf.Sin(t * Mathf.Lerp(14f, 40f, fuse)) * 0.5f + 0.5f;
                Place(_spark, Shift(bomb, new Vector2(0.035f, 0.08f)), Mathf.Lerp(0.05f, 0.08f, spark));
                Hide(_boom);
            }
            else
            {
                Hide(_bomb);
                Hide(_spark);

                // it goes off on the enemy
                float boom = Phase(t, Boom, 0.45f);
                Place(_boom, Right, Mathf.Lerp(0.20f, 0.65f, EaseOut(boom)), 0f, 1f - boom);
                if (boom < 0.3f) Shake(0.03f);
            }
        }
    }
}
