using JeusticeHazards.Art;
using JeusticeHazards.NPower;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// <see cref="CurseOfAgony"/>: the health bar is drained in 10 bites of 4%.
    /// The health bar fades green -> purple from the right end as each bite spins off a wisp
    /// into the skull, and the skull flares and laughs once the last one lands.
    /// </summary>
    public class CurseOfAgonyArt : CurseBrandArt
    {
        /// <summary>
        /// Ten bites of Share 0.04 drain 40% in all, so the bar ends 60% green.
        /// </summary>
        private const float BarWidth = 1.05f;
        private const float BarHeight = 0.13f;
        private const float Border = 0.022f;
        private const float SkullSize = 0.26f;
        private const int Bites = 10;
        private const float FirstBite = 0.5f;
        private const float BiteEvery = 0.2f;
        private const float Share = 0.04f;
        private const float FadeAt = 3.05f;

        private static readonly Color Frame = new Color(0.06f, 0.02f, 0.09f);
        private static readonly Color Back = new Color(0.16f, 0.14f, 0.18f);
        private static readonly Color Green = new Color(0.3f, 0.9f, 0.35f);
        private static readonly Color Lost = new Color(0.32f, 0.06f, 0.42f);
        private static readonly Color Cap = new Color(0.9f, 0.6f, 1f);
        private static readonly Color Wisp = new Color(0.85f, 0.5f, 1f);
        private static readonly Vector2 BarAt = new Vector2(0.5f, 0.42f);
        private static readonly Vector2 SkullAt = new Vector2(0.5f, 0.78f);

        private Image _frame, _back, _green, _lost, _capGlow, _cap, _skull, _eyes;
        private Image[] _wisps;

        protected override float Loop => 3.4f;

        /// <summary>The first bite - where the shake marks the strike.</summary>
        protected override float Strike => FirstBite;

        protected override void BuildScene()
        {
            _frame = Piece("square", Frame);
            _back = Piece("square", Back);
            _green = Piece("square", Green);
            _lost = Piece("square", Lost);
            _capGlow = Piece("orb", Cap);
            _cap = Piece("square", Cap);
            _wisps = new Image[Bites];
            for (int i = 0; i < Bites; i++) _wisps[i] = Piece("orb", Wisp);
            _skull = Piece("skull", CursePurple);
            _eyes = Piece("skull_eyes");
        }

        /// <summary>A span of the bar between two fractions, centred on the bar.</summary>
        private void Span(Image piece, float from, float to, float height, float alpha)
        {
            // Maps the slice midpoint to an offset from the bar centre: the span 0.6 to 1 gives cx
            // 0.3 and a width of 0.42.
            float cx = (from + to) / 2f - 0.5f;
            PlaceBox(piece, Shift(BarAt, new Vector2(cx * BarWidth, 0f)), new Vector2((to - from) * BarWidth, height), 0f, alpha);
        }

        protected override void AnimateScene(float t)
        {
            // Fades the whole scene out over the last 0.35s, from FadeAt 3.05 to the 3.4 loop end.
            float a = 1f - CardArtAnimation.Phase(t, FadeAt, Loop - FadeAt);

            // How drained the bar is now: each bite that has landed takes its share off the end.
            float lost = 0f;
            int latest = -1;   // the most recent bite
            for (int i = 0; i < Bites; i++)
            {
                // Each bite ramps its share in over 0.06s, so the bar slides down rather than
                // stepping.
                float into = CardArtAnimation.Phase(t, FirstBite + i * BiteEvery, 0.06f);
                lost += Share * into;
                if (into > 0f) latest = i;
            }

            float remaining = 1f - lost;                     // bar fraction that is still green
            // 99 keeps every age test false before the first bite.
            float age = latest >= 0 ? t - (FirstBite + latest * BiteEvery) : 99f;

            // Each bite shakes the art.
            if (latest > 0 && age < 0.08f) Shake(0.007f);

            // Once the last bite lands the skull flares and laughs.
            float drained = FirstBite + (Bites - 1) * BiteEvery + 0.25f;
            // The last bite starts at 0.5 + 9 × 0.2 = 2.3s, so the laugh begins at 2.55s. The
            // clipped sine gives pulses about 0.45s long, 0.9s apart. The laugh swells the green
            // by up to 0.025, and the Min on the span keeps it within the bar.
            float laugh = t > drained ? Mathf.Max(0f, Mathf.Sin((t - drained) * 7f)) * 0.025f : 0f;
            float flare = t > drained ? Mathf.Max(0f, Mathf.Sin((t - drained) * 7f)) : 0f;

            PlaceBox(_frame, BarAt, new Vector2(BarWidth + Border * 2f, BarHeight + Border * 2f), 0f, a);
            Span(_back, 0f, 1f, BarHeight, a);
            Span(_green, 0f, Mathf.Min(1f, remaining + laugh), BarHeight, a);
            // Skips a zero-width purple span before the first bite.
            if (lost > 0.001f) Span(_lost, remaining, 1f, BarHeight, a);
            else CardArtAnimation.Hide(_lost);

            // The cap - a fresh bright edge where the last bite fell.
            float capping = CardArtAnimation.Phase(t, drained - 0.15f, BiteEvery);
            // The cap fades in over 0.2s from 2.4s, just after the last bite lands at 2.36s.
            if (capping > 0f)
            {
                // With 60% left, the edge sits (0.6 - 0.5) × 1.05 = 0.105 right of the bar centre.
                Vector2 edge = Shift(BarAt, new Vector2((remaining - 0.5f) * BarWidth, 0f));
                PlaceBox(_cap, edge, new Vector2(0.018f, BarHeight + 0.065f), 0f, capping * a);
                Place(_capGlow, edge, BarHeight * (2.2f + 1.2f * flare), 0f, capping * a * (0.35f + 0.5f * flare));
            }
            else { CardArtAnimation.Hide(_cap); CardArtAnimation.Hide(_capGlow); }

            // The skull - the wisps fly up into it.
            Vector2 skull = SkullAt + new Vector2(0f, 0.012f * Mathf.Sin(t * 4f));
            for (int i = 0; i < Bites; i++)
            {
                // Each wisp flies for 0.55s while bites come 0.2s apart, so up to three are in the
                // air at once.
                float fly = CardArtAnimation.Phase(t, FirstBite + i * BiteEvery, 0.55f);
                if (fly <= 0f || fly >= 1f) { CardArtAnimation.Hide(_wisps[i]); continue; }

                // Each wisp leaves from where its bite of the bar sat.
                float at = 1f - (Share * (i + 0.5f));
                Vector2 from = Shift(BarAt, new Vector2((at - 0.5f) * BarWidth, BarHeight / 2f));
                Vector2 at2 = Vector2.Lerp(from, skull, CardArtAnimation.EaseInOut(fly))
                              + new Vector2(0.03f * Mathf.Sin(fly * 8f + i) / Aspect, 0f);
                Place(_wisps[i], at2, 0.055f * (1f - 0.5f * fly), 0f, Mathf.Sin(fly * Mathf.PI) * 0.9f * a);
            }

            Place(_skull, skull, SkullSize, 0f, a);
            // Eye glare decays over 0.3s from the latest bite, so it never fully settles until the
            // bites stop.
            float glare = age < 0.3f ? 1f - age / 0.3f : 0f;
            Place(_eyes, skull, SkullSize * (1f + 0.08f * glare),
                0f, a * Mathf.Clamp01(0.45f + 0.15f * Mathf.Sin(t * 6f) + glare));
        }
    }
}
