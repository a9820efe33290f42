/*
 * Animates a player that shrinks with each of three losses, then flares into a larger angry red
 * form that leaps in a full spin, trailed by a spark. All timings derive from Every, Flare, Leap
 * and Rest. The flare starts at FlareAt = 3 × 0.55 + 0.2 = 1.85, and the loop lasts 1.85 + 0.35 +
 * 0.7 + 0.4 = 3.3 seconds.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art {
    // Play: three losses jolt the player small, then one flare turns it angry and red,
    // huge and spinning as it leaps.
    public class UnderdogArt : CardArtAnimation {
        private static readonly Color Loss = new Color(0.9f, 0.2f, 0.2f);
        private static readonly Color Angry = new Color(1f, 0.30f, 0.20f);
        private UnityEngine.UI.Image _player;
        private UnityEngine.UI.Image[] _crosses;
        private UnityEngine.UI.Image _spark;

        private float FlareAt { get { return Losses * Every + 0.2f; } }
        protected override float Loop { get { return FlareAt + Flare + Leap + Rest; } }
        protected override void Build() {
            _spark = Piece("spark", Angry);
            _player = Piece("player", PlayerColor);
            _crosses = new UnityEngine.UI.Image[Losses];
            for (int i = 0; i < Losses; i++) _crosses[i] = Piece("cross", Loss);
        }

        private const int Losses = 3;
        private const float Every = 0.55f, Flare = 0.35f, Leap = 0.7f, Rest = 0.4f, BodySize = 0.30f;

        protected override void Animate(float t) {
            int hits = Mathf.Min(Losses, Mathf.FloorToInt(t / Every));
            // Small and weakened by the losses.
            float weak = BodySize * (1f - 0.08f * hits);
            float grow = Spring(Phase(t, FlareAt, Flare));
            // The target factor divides out the three-loss shrink. After three hits weak is 0.30 ×
            // 0.76 = 0.228, so at full grow the size is 0.228 × 1.45 / 0.76 = 0.435, which is 1.45
            // × BodySize.
            float size = weak * Mathf.Lerp(1f, 1.45f / (1f - 0.08f * Losses), grow);
            Color colour = Color.Lerp(PlayerColor, Angry, Phase(t, FlareAt, Flare));
            Tint(_player, colour);

            float bound = Phase(t, FlareAt + Flare, Leap);
            float arc = Mathf.Sin(bound * Mathf.PI) * BodySize;
            // Adding half the size keeps the body's bottom on the 0.1 baseline as it shrinks and
            // grows, while arc lifts it by up to BodySize at mid-leap.
            Vector2 at = new Vector2(0.5f, 0.1f + size / 2f + arc);
            Place(_player, at, size, bound * -360f);
            if (Phase(t, FlareAt, Flare) > 0f && Phase(t, FlareAt, Flare) < 1f) Shake(0.012f);

            // Each loss pops up a cross; the flare flings them away.
            for (int i = 0; i < Losses; i++) {
                // Cross i appears at 0.275, 0.825 or 1.375, half an Every before hits counts that
                // loss. It pops in via Spring of age over 0.30 and is hidden once the flare phase
                // completes.
                float age = t - (i + 1) * Every + 0.275f;
                if (age < 0f || Phase(t, FlareAt, Flare) >= 1f) { Hide(_crosses[i]); continue; }
                Vector2 from = Shift(new Vector2(0.5f, 0.56f), new Vector2((i - 1) * 0.20f, 0f));
                Vector2 to = Shift(from, new Vector2((i - 1) * 0.6f, 0.5f));
                Place(_crosses[i], Vector2.Lerp(from, to, EaseOut(Phase(t, FlareAt, Flare))), 0.13f * Spring(age / BodySize), Phase(t, FlareAt, Flare) * 180f, 1f - Phase(t, FlareAt, Flare));
            }
            // Spark as the angry form takes off.
            if (bound > 0f && bound < 1f)
                Place(_spark, at, size * 1.6f, bound * 200f, 1f - bound);
            else Hide(_spark);
        }
    }
}
