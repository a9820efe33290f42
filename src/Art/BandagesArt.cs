/*
 * Loops a heal. After Wait a red cross springs up over the body, and the health bar fills from a
 * quarter to full over Heal. Hearts rise while it fills and stop once it is full. Animate sets
 * everything from t alone.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// After a short wait a red cross appears over you
    /// and your health bar refills while hearts rise.
    /// </summary>
    public class BandagesArt : CardArtAnimation
    {
        protected override float Loop => 3.1f;

        private static readonly Vector2 Body = new Vector2(0.5f, 0.30f);
        private static readonly Color Red = new Color(0.9f, 0.1f, 0.12f);
        private static readonly Color Green = new Color(0.4f, 0.95f, 0.45f);
        private const int Hearts = 4;
        private const float Wait = 1.0f;
        private const float Heal = 1.6f;

        private Image _player, _plate, _barH, _barV, _hpBack, _hp;
        private readonly Image[] _hearts = new Image[Hearts];

        protected override void Build()
        {
            _player = Piece("player", PlayerColor);
            _hpBack = Piece("square", new Color(0.15f, 0.15f, 0.18f));
            _hp = Piece("square", Green);
            for (int i = 0; i < Hearts; i++) _hearts[i] = Piece("heart", Green);
            _plate = Piece("square", Color.white);
            _barH = Piece("square", Red);
            _barV = Piece("square", Red);
        }

        protected override void Animate(float t)
        {
            Place(_player, Body, 0.26f, 0f, 1f, 1f, 1f);

            // a small red cross goes up
            bool crossed = t >= Wait;
            float up = Spring(Phase(t, Wait, 0.3f));
            float size = 0.16f * up * (1f + 0.1f * Mathf.Sin(t * 10f));
            // Before Wait the cross is kept invisible through alpha rather than hidden.
            float alpha = crossed ? 1f : 0f;
            Vector2 cross = Body + new Vector2(0f, 0.28f);
            // Each width is the height's figure divided by Aspect. The bars are 78 and 26 percent
            // of the plate's size.
            PlaceBox(_plate, cross, new Vector2(size / Aspect, size), 0f, alpha);
            PlaceBox(_barH, cross, new Vector2(size * 0.78f / Aspect, size * 0.26f), 0f, alpha);
            PlaceBox(_barV, cross, new Vector2(size * 0.26f / Aspect, size * 0.78f), 0f, alpha);

            // then the health bar refills
            float fill = Phase(t, Wait, Heal);
            float hp = Mathf.Lerp(0.25f, 1f, EaseInOut(fill));
            Vector2 barAt = Body + new Vector2(0f, -0.2f);
            PlaceBox(_hpBack, barAt, new Vector2(0.34f / Aspect, 0.035f), 0f, 1f);
            // Shifting by half the missing width keeps the bar's left edge in place. The fill ends
            // at 2.6 s, 0.5 s before the loop restarts.
            PlaceBox(_hp, barAt - new Vector2(0.34f * (1f - hp) / 2f / Aspect, 0f), new Vector2(0.34f * hp / Aspect, 0.035f), 0f, 1f);
            for (int i = 0; i < Hearts; i++)
            {
                // Each heart cycles every 0.9 s, a quarter cycle apart from the next. They show
                // only from Wait until the bar is full.
                float u = crossed ? ((t - Wait) / 0.9f + i / (float)Hearts) % 1f : 0f;
                if (!crossed || fill >= 1f) { Hide(_hearts[i]); continue; }
                Vector2 p = new Vector2(Body.x + (Hash(i) - 0.5f) * 0.25f, Body.y + 0.05f + 0.30f * u);
                // Alpha follows sin(u·π), fading each heart in and out.
                Place(_hearts[i], p, 0.05f, 0f, Mathf.Sin(u * Mathf.PI), 1f, 1f);
            }
        }
    }
}
