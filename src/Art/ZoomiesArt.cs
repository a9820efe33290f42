using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Zoomies: the player streaks across in a lean, hopping as it goes, and leaves a trail of fire
    /// burning on the ground behind it.
    /// </summary>
    public class ZoomiesArt : CardArtAnimation
    {
        private const float Floor = 0.22f;
        private const float Run = 1.2f;
        private const float Burn = 0.7f;
        private const int Flames = 10;

        private readonly Image[] _flames = new Image[Flames];
        private Image _player;

        protected override float Loop => 1.6f;

        protected override void Build()
        {
            for (int i = 0; i < Flames; i++) _flames[i] = Piece("flame");
            _player = Piece("player", PlayerColor);
        }

        // From off the left edge to off the right one within Run seconds, with two hops.
        private static Vector2 At(float t)
        {
            float k = t / Run;
            return new Vector2(Mathf.Lerp(-0.1f, 1.1f, k), Floor + 0.25f * Mathf.Abs(Mathf.Sin(k * 2f * Mathf.PI)));
        }

        protected override void Animate(float t)
        {
            if (t < Run) Place(_player, At(t), 0.18f, -15f, 1f, 1.3f, 0.85f);
            else Hide(_player);

            for (int i = 0; i < Flames; i++)
            {
                // Flame i is dropped at its share of the run and burns Burn seconds there, on into
                // the next loop.
                float dropped = (i + 0.5f) * Run / Flames;
                float age = t - dropped;
                if (age < 0f) age += Loop;
                if (age >= Burn) { Hide(_flames[i]); continue; }
                float k = age / Burn;
                Tint(_flames[i], new Color(1f, Mathf.Lerp(0.85f, 0.35f, k), 0.2f));
                Place(_flames[i], new Vector2(At(dropped).x, Floor - 0.05f + 0.04f * k),
                    0.1f * Mathf.Sin(k * Mathf.PI) * (0.85f + 0.15f * Mathf.Sin(t * 40f + i)), 0f, 1f - k * k);
            }
        }
    }
}
