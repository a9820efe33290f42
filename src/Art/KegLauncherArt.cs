/*
 * Loops a thrown keg in two stages split at Flight. Before Flight the keg follows a spinning arc
 * with a flickering fuse spark, and the blast pieces stay hidden. After Flight the keg is hidden,
 * and b, the time since impact, drives a quick blast, five smoke puffs and a brief shake. The
 * early return keeps the two stages from overlapping.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// The keg goes up in an arc, comes down, goes off: flash, smoke, the ground shakes.
    /// </summary>
    public class KegLauncherArt : CardArtAnimation
    {
        private static readonly Vector2 Start = new Vector2(0.12f, 0.3f);
        private static readonly Vector2 Impact = new Vector2(0.78f, 0.45f);
        private static readonly Vector2[] SmokeDirections =
        {
            new Vector2(-1f, 0.6f), new Vector2(1f, 0.8f), new Vector2(0.1f, 1f),
            new Vector2(-0.6f, -0.3f), new Vector2(0.8f, -0.2f),
        };
        /// <summary>
        /// Fuse position relative to the keg centre at unit size; it is scaled by KegSize and
        /// turned with the keg.
        /// </summary>
        private static readonly Vector2 FuseTip = new Vector2(0.075f, 0.475f);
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
                // p runs from 0 at launch to 1 at impact. The 4p(1 − p) term peaks at 1 when p is
                // 0.5, so the keg passes 0.38 above the straight line at mid-flight and is on the
                // line at both ends.
                var p = t / Flight;
                // a parabola from the launch point to the impact point
                var at = Vector2.Lerp(Start, Impact, p) + Vector2.up * ArcHeight * 4f * p * (1f - p);
                var spin = -420f * t;
                Place(_keg, at, KegSize, spin);
                // the fuse spark, turning with the keg and flickering
                var tip = Shift(at, Rotate(FuseTip * KegSize, spin));
                // A random size and angle each frame make the spark flicker; unlike the other
                // pieces, it is not set by t alone.
                Place(_spark, tip, 0.13f * UnityEngine.Random.Range(0.75f, 1.2f), UnityEngine.Random.Range(0f, 360f));
                Hide(_boom);
                foreach (var piece in _smoke) Hide(piece);
                return;
            }

            Hide(_keg);
            Hide(_spark);
            var b = t - Flight;

            if (b < BoomGrow + BoomFade)
            {
                // The blast grows over 0.12 s, then fades over 0.6 s, swelling by up to 10% as it
                // fades.
                var life = EaseOut(Mathf.Clamp01(b / BoomGrow));
                var fade = 1f - Mathf.Clamp01((b - BoomGrow) / BoomFade);
                Place(_boom, Impact, 0.8f * life * (1f + 0.1f * (1f - fade)), b * 40f, fade);
            }
            else Hide(_boom);

            for (var i = 0; i < _smoke.Length; i++)
            {
                // Every puff shares the same progress; only its direction and starting angle
                // differ.
                var p = Mathf.Clamp01(b / SmokeTime);
                if (p >= 1f) { Hide(_smoke[i]); continue; }
                // Normalizing the direction sends each puff 0.22 outward, plus a shared rise of
                // 0.08.
                var drift = SmokeDirections[i].normalized * 0.22f * EaseOut(p) + Vector2.up * 0.08f * p;
                Place(_smoke[i], Shift(Impact, drift), Mathf.Lerp(0.18f, 0.42f, p), i * 70f + b * 30f, 0.85f * (1f - p));
            }

            // The shake starts at 0.035 and falls in a straight line to 0 over the 0.3 s after
            // impact.
            if (b < 0.3f) Shake(0.035f * (1f - b / 0.3f));
        }
    }
}
