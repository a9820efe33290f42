/*
 * A glove-bullet hits a target. Before Flight (0.45) only the glove travels and Animate returns
 * early. After that the target flies off spinning while an impact burst pops. In the loop's last
 * 0.35 the target springs back at its own spot.
 */
using UnityEngine;

namespace LanroRex.Art
{
    public class PunchyBulletsArt : CardArtAnimation
    {
        private static readonly Vector2 Shooter = new Vector2(0.14f, 0.3f);
        private static readonly Vector2 Target = new Vector2(0.62f, 0.3f);
        private const float PlayerSize = 0.22f;
        private const float Flight = 0.45f, Fly = 0.8f;

        private UnityEngine.UI.Image _shooter, _target, _glove, _impact;
        protected override float Loop => 2.2f;

        protected override void Build()
        {
            _shooter = Piece("player", PlayerColor);
            _target = Piece("player", EnemyColor);
            _glove = Piece("glove");
            _impact = Piece("twinkle", new Color(1f, 0.9f, 0.5f));
        }

        protected override void Animate(float t)
        {
            Place(_shooter, Shooter, PlayerSize);

            Vector2 impactPoint = new Vector2(Target.x - 0.1f, Target.y);
            // The early return keeps the flight phase on its own, and the impact is hidden until
            // the glove arrives.
            if (t < Flight)
            {
                float f = t / Flight;
                // Squaring f makes the glove speed up toward the impact point.
                Place(_glove, Vector2.Lerp(Shooter + new Vector2(0.08f, 0f), impactPoint, f * f),
                    0.12f);
                Place(_target, Target, PlayerSize);
                Hide(_impact);
                return;
            }

            Hide(_glove);
            float flown = t - Flight;
            float ko = Mathf.Clamp01(flown / Fly);
            Vector2 off = Target + new Vector2(0.55f * EaseOut(ko),
                0.35f * Mathf.Sin(ko * Mathf.PI * Fly));
            // back starts at 1.85, and while it is non-zero the target pops in at its spot instead
            // of flying.
            float back = Phase(t, Loop - 0.35f, 0.3f);
            // Pops back in at its spot
            if (back > 0f)
                Place(_target, Target, PlayerSize * Spring(back));
            else
                Place(_target, off, PlayerSize, -ko * 540f, 1f - Phase(flown, 0.7f, 0.1f));

            float pop = Phase(flown, 0f, 0.25f);
            if (pop < 1f)
                Place(_impact, impactPoint, 0.25f * (1f - pop) + 0.1f, pop * 90f, 1f - pop);
            else
                Hide(_impact);
            // The shake lasts 0.12 after impact.
            if (flown < 0.12f) Shake(0.025f);
        }
    }
}
