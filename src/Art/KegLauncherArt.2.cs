/*
 * Runs a launch branch and then an explosion branch, split at Flight. During flight the keg spins
 * along a parabolic arc and a spark sits at its rotated fuse tip. After that, the keg and spark
 * are hidden, the boom grows and fades, and five smoke puffs spread outward and rise. The spark's
 * size and angle come from Random.Range on every frame, so they differ from loop to loop. The
 * shake runs only during the first 0.3 after impact.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>A keg arcs onto a faraway target while its fuse hisses, then blows up in a
    /// shower of smoke.</summary>
    public class KegLauncherArt : CardArtAnimation
    {
        private static readonly Vector2 Start = new(0.12f, 0.3f);
        private static readonly Vector2 Impact = new(0.78f, 0.45f);
        private static readonly Vector2 FuseTip = new(0.075f, 0.475f);
        private static readonly Vector2[] SmokeDirections =
        {
            new(-1f, 0.6f), new(1f, 0.8f), new(0.1f, 1f), new(-0.6f, -0.3f), new(0.8f, -0.2f),
        };
        private const float Flight = 1.1f;
        private const float BoomGrow = 0.12f;
        private const float BoomFade = 0.6f;
        private const float SmokeTime = 1.1f;
        private const float KegSize = 0.34f;
        private const float ArcHeight = 0.38f;

        private Image _keg;
        private Image _spark;
        private Image _boom;
        private Image[] _smoke;

        protected override float Loop => 2.6f;

        protected override void Build()
        {
            _smoke = new Image[SmokeDirections.Length];
            for (var i = 0; i < _smoke.Length; i++) _smoke[i] = Piece("smoke");
            _boom = Piece("boom");
            _keg = Piece("keg");
            _spark = Piece("spark");
        }

        protected override void Animate(float t)
        {
            if (t < Flight)
            {
                var p = t / Flight;
                // The term 4p(1 - p) is 0 at both ends and 1 at p = 0.5. So the keg rises
                // ArcHeight (0.38) above the straight line at mid-flight and still ends on Impact.
                Vector2 at = Vector2.Lerp(Start, Impact, p) + Vector2.up * ArcHeight * 4f * p * (1f - p);
                float angle = -420f * t;
                Place(_keg, at, KegSize, angle);
                // FuseTip is scaled by KegSize to (0.0255, 0.1615) and rotated by the keg's angle,
                // so the spark follows the fuse as the keg spins.
                Place(_spark, Shift(at, Rotate(FuseTip * KegSize, angle)),
                    0.13f * Random.Range(0.75f, 1.2f), Random.Range(0f, 360f));
                Hide(_boom);
                foreach (var smoke in _smoke) Hide(smoke);
                return;
            }

            Hide(_keg);
            Hide(_spark);
            var age = t - Flight;
            if (age < BoomGrow + BoomFade)
            {
                // grow reaches 1 after BoomGrow, and fade then drops from 1 to 0 over BoomFade
                // while the size swells by up to 10%. For example, age 0.42 gives grow 1, fade 0.5
                // and size 0.8 * 1.05 = 0.84.
                var grow = EaseOut(Mathf.Clamp01(age / BoomGrow));
                var fade = 1f - Mathf.Clamp01((age - BoomGrow) / BoomFade);
                Place(_boom, Impact, 0.8f * grow * (1f + 0.1f * (1f - fade)), age * 40f, fade);
            }
            else
            {
                Hide(_boom);
            }

            for (var i = 0; i < _smoke.Length; i++)
            {
                // pop depends only on age, so all puffs share the same timing and differ only in
                // direction and starting angle (i * 70).
                var pop = Mathf.Clamp01(age / SmokeTime);
                if (pop >= 1f) { Hide(_smoke[i]); continue; }
                // Normalising the vector sends each puff the same 0.22 distance, whatever the
                // length of the stored vector.
                Vector2 direction = SmokeDirections[i].normalized;
                Place(_smoke[i],
                    Shift(Impact, direction * 0.22f * EaseOut(pop) + Vector2.up * 0.08f * pop),
                    Mathf.Lerp(0.18f, 0.42f, pop), i * 70f + age * 30f, 0.85f * (1f - pop));
            }

            if (age < 0.3f) Shake(0.035f * (1f - age / 0.3f));
        }
    }
}
