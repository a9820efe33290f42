using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>The scope drifts, locks on, and fires; the target falls and the crosshair fades
    /// before the next round.</summary>
    public class SniperBulletsArt : CardArtAnimation
    {
        private static readonly Vector2 Target = new(0.66f, 0.42f);
        private static readonly Vector2 Search = new(0.25f, 0.68f);
        private const float Lock = 1.3f;
        private const float Shot = 1.6f;

        private Image _enemy;
        private Image _scope;
        private Image _hit;

        protected override float Loop => 3f;

        protected override void Build()
        {
            _enemy = Piece("player", EnemyColor);
            _hit = Piece("spark");
            _scope = Piece("scope");
        }

        protected override void Animate(float t)
        {
            // The tank tumbles away when hit and fades back in for the next round.
            var falling = Phase(t, Shot, 0.7f);
            // The tank tumbles until 0.4 seconds before the loop ends, then fades back in at the
            // target for the next round.
            if (t < Loop - 0.4f)
            {
                Vector2 at = Shift(Target, new Vector2(0.9f * EaseOut(falling),
                    0.25f * Mathf.Sin(falling * Mathf.PI)));
                // The tumble reaches 0.9 to the right with a 0.25 hop at its middle, and fades out
                // over its last 40 percent.
                Place(_enemy, at, 0.3f, -400f * EaseOut(falling), 1f - Phase(falling, 0.6f, 0.4f));
            }
            else
            {
                Place(_enemy, Target, 0.3f, 0f, Phase(t, Loop - 0.4f, 0.35f));
            }

            // Drifting, unsure at first, then settling on the target as the trigger comes up.
            var locked = EaseInOut(Phase(t, 0f, Lock));
            // The drift shrinks to nothing as the scope locks, so the crosshair settles on the
            // exact target at 1.3 seconds.
            Vector2 drift = new Vector2(Mathf.Sin(t * 5f), Mathf.Cos(t * 4f)) * 0.04f * (1f - locked);
            Vector2 scopeAt = Vector2.Lerp(Search, Target, locked) + drift;
            var shrink = EaseOut(Phase(t, Lock, 0.3f));
            // The scope fades from 1.9 to 2.4 seconds, after the hit flash.
            var grow = Phase(t, Shot + 0.3f, 0.5f);
            Place(_scope, scopeAt, Mathf.Lerp(0.8f, 0.55f, shrink), 0f, 1f - grow);

            var flash = Phase(t, Shot, 0.3f);
            if (flash > 0f && flash < 1f)
            {
                Place(_hit, Target, 0.5f * Mathf.Sin(flash * Mathf.PI), flash * 60f);
                Shake(0.03f * (1f - flash));
            }
            else
            {
                Hide(_hit);
            }
        }
    }
}
