using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Hit and Run: a bullet lands on the enemy, then you dash back away from it, leaving a fading trail.
    /// </summary>
    public class HitAndRunArt : CardArtAnimation
    {
        private static readonly Vector2 Me = new Vector2(0.35f, 0.3f);
        private static readonly Vector2 Enemy = new Vector2(0.78f, 0.3f);
        private static readonly Color Orange = new Color(1f, 0.6f, 0.15f);
        private const float Shot = 0.35f, Dash = 1.1f;

        // the trail left behind by the dash
        private readonly Image[] _ghosts = new Image[4];
        private Image _me, _enemy, _bullet, _spark;
        protected override float Loop => 2.4f;

        protected override void Build()
        {
            for (int i = 0; i < _ghosts.Length; i++)
                _ghosts[i] = Piece("disc", Orange);
            _me = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            _bullet = Piece("bullet", PlayerColor);
            _spark = Piece("spark", new Color(1f, 0.90f, 0.5f));
        }

        protected override void Animate(float t)
        {
            // fade out as the loop ends
            float alpha = 1f - Phase(t, Loop - 0.25f, 0.25f);

            // the shot
            float shot = Phase(t, 0.1f, Shot);
            // The window opens at 0.45 s, when the shot (0.1 + 0.35) reaches the enemy.
            bool sparked = t > 0.45f && t < 0.6f;

            Place(_enemy, Shift(Enemy, new Vector2(sparked ? 0.02f : 0f, 0f)), 0.26f);

            if (shot > 0f && shot < 1f)
                Place(_bullet, Vector2.Lerp(Shift(Me, new Vector2(0.1f, 0.02f)), Shift(Enemy, new Vector2(-0.08f, 0.02f)), shot), 0.06f);
            else Hide(_bullet);

            if (sparked) Place(_spark, Shift(Enemy, new Vector2(-0.08f, 0.02f)), 0.12f, t * 500f);
            else Hide(_spark);

            // then the dash away from the enemy, with the trail following behind
            float dash = EaseOut(Phase(t, 0.5f, 0.75f));
            // The dash runs 0.5–1.25 s and backs off 0.3. Only the player takes the end-of-loop
            // fade.
            Place(_me, Shift(Me, new Vector2(-0.3f * dash, 0f)), 0.26f, 0f, alpha);
            for (int i = 0; i < _ghosts.Length; i++)
            {
                float lag = (i + 1) * 0.08f;
                // Ghost i replays the same dash (i + 1) × 0.08 s late. Each ghost is smaller and
                // fainter, from 0.22 at 0.45 down to 0.13 at 0.15.
                float trail = EaseOut(Phase(t - lag, 0.5f, 0.75f));
                // Ghosts show only while the dash is under way, so none linger at either end.
                if (dash > 0f && dash < 0.98f)
                    Place(_ghosts[i], Shift(Me, new Vector2(-0.3f * trail, 0f)), 0.22f - 0.03f * i, 0f, 0.45f - 0.1f * i);
                else Hide(_ghosts[i]);
            }
        }
    }
}
