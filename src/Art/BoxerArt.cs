/*
 * Animates a punch on a repeating clock. Build creates the wall, both fighters, the glove, the
 * burst and the stars once, and Animate redraws all of them from the loop time t on every call.
 * Every event is timed off FireAt, so the glove flight, the knock to the wall, the burst and the
 * stars follow one after another. Changing FireAt, Flight or Knock moves every later step with it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>Boxer: a windup punch launches a big glove that flies at the enemy and
    /// smashes them flat against the wall.</summary>
    public class BoxerArt : CardArtAnimation
    {
        private const int Stars = 3;

        /// <summary>
        /// With these values the glove is out from 0.30 to 0.52, the enemy slides to the wall from
        /// 0.52 to 0.77, and the burst runs from 0.77 to 1.17 of the 2.37 loop.
        /// </summary>
        private const float FireAt = 0.30f, Flight = 0.22f, Knock = 0.25f, WallX = 0.86f;
        protected override float Loop => 2.37f;

        private Image _wall, _player, _enemy, _glove, _bam;
        private readonly Image[] _stars = new Image[Stars];

        protected override void Build()
        {
            _wall = Piece("square", new Color(0.30f, 0.30f, 0.35f));
            _player = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            _glove = Piece("glove");
            _bam = Piece("boom", Gold);
            for (int i = 0; i < Stars; i++) _stars[i] = Piece("twinkle", Gold);
        }

        protected override void Animate(float t)
        {
            // The width is divided by Aspect, like the other horizontal offsets here, so it scales
            // with the card's proportions rather than its raw width.
            PlaceBox(_wall, new Vector2(0.92f, 0.5f), new Vector2(0.06f / Aspect, 0.8f), 0f, 1f);

            float windup = Phase(t, FireAt, 0.15f);
            Place(_player, Me - new Vector2(0.010f * Mathf.Sin(windup * Mathf.PI), 0f), 0.26f, 0f, 1f, 1f, 1f);

            // The glove: out from the punch to the enemy.
            float fly = Phase(t, FireAt, Flight);
            if (fly > 0f && fly < 1f)
                Place(_glove, Vector2.Lerp(Me + new Vector2(0.10f, 0f), Enemy - new Vector2(0.07f, 0f), fly),
                    0.12f, 0f, 1f, 1f, 1f);
            else Hide(_glove);

            // Enemy knocked to the wall, then squashed flat.
            const float wallX = 0.77f;
            float impact = Phase(t, FireAt + Flight, Knock);
            var squash = new Vector2(wallX, Enemy.y + 0.04f);
            // Squaring impact makes the slide start slow and speed up into the wall.
            var at = Vector2.Lerp(Enemy, squash, impact * impact);
            // From the end of the knock, the two scale values start at 0.75 and 1.25 and relax
            // toward 1 along a fast exponential. For example, 0.1 later decay is about 1 -
            // 0.25·0.37 ≈ 0.91. Before that point the enemy is drawn unscaled.
            float decay = t >= FireAt + Flight + Knock
                ? 1f - 0.25f * Mathf.Exp(-10f * (t - FireAt - Flight - Knock)) : 1f;
            Place(_enemy, at, 0.20f, 0f, 1f, decay, 2f - decay);

            float bam = Phase(t, FireAt + Flight + Knock, 0.4f);
            if (bam > 0f && bam < 1f)
            {
                Place(_bam, squash + new Vector2(0.04f, 0.04f) * 1f, 0.25f * Spring(bam), 0f, 1f - bam, 1f, 1f);
                Shake(0.020f * (1f - bam));
            }
            else Hide(_bam);

            float star = Phase(t, FireAt + Flight + Knock + 0.10f, 0.2f);
            for (int i = 0; i < Stars; i++)
            {
                if (star <= 0f) { Hide(_stars[i]); continue; }
                // The three stars sit 120 degrees apart and circle at 7 radians a second on a flat
                // ellipse above the squash point, and their rotation follows the same angle.
                float a = t * 7f + i * Mathf.PI * 2f / Stars;
                Vector2 c = squash + new Vector2(0f, 0.15f);
                Place(_stars[i], c + new Vector2(Mathf.Cos(a) * 0.080f / Aspect, Mathf.Sin(a) * 0.025f),
                    0.06f, a * 50f, star, 1f, 1f);
            }
        }

        private static readonly Vector2 Me = new Vector2(0.22f, 0.40f);
        private static readonly Vector2 Enemy = new Vector2(0.55f, 0.42f);
        private static readonly Color Gold = new Color(1f, 0.85f, 0.2f);
    }
}
