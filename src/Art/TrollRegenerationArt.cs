using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art {
    // Play: the troll stands untouched while hearts drift up off it, for as long as it takes.
    public class TrollRegenerationArt : CardArtAnimation {
        private static readonly Color Troll = new Color(0.45f, 0.75f, 0.30f);
        private static readonly Vector2 Body = new Vector2(0.5f, 0.32f);
        private Image _troll;
        private Image[] _hearts;
        protected override float Loop { get { return 3.2f; } }

        protected override void Build() {
            _troll = Piece("player", Troll);
            _hearts = new Image[Hearts];
            for (int i = 0; i < Hearts; i++) _hearts[i] = Piece("heart");
        }

        private const float BodySize = 0.46f, HeartLife = 1.6f;
        private const int Hearts = 5;

        protected override void Animate(float t) {
            // It does not move: it stands where it was hit. Only the hearts point at the healing.
            float breath = Mathf.Sin(t / Loop * 4f * Mathf.PI);
            // The x and y scales move in opposite directions, so the troll squashes rather than
            // grows.
            Place(_troll, Body, BodySize, 0f, 1f, 1f + 0.03f * breath, 1f - 0.03f * breath);
            for (int i = 0; i < Hearts; i++) {
                // Adding Loop before % keeps age non-negative for hearts whose start is later than
                // t. The hearts are spaced 0.64 s apart.
                float age = (t - i * (Loop / Hearts) + Loop) % Loop;
                // Each heart lives 1.6 of the 3.2 s, so about half of them show at once.
                if (age > HeartLife) { Hide(_hearts[i]); continue; }
                float p = age / HeartLife;
                float drift = (Hash(i) - 0.5f) * 0.40f + Mathf.Sin(p * 6f + i) * 0.04f;
                Vector2 at = Shift(Body, new Vector2(drift, 0.05f + p * 0.55f));
                float size = 0.11f * Mathf.Min(1f, p * 4f);
                Place(_hearts[i], at, size, Mathf.Sin(p * 5f + i) * 12f, 1f - p * p);
            }
        }
    }
}
