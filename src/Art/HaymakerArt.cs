/*
 * Loops a scene where enemy bullets hit the player, each adding a quarter to a charge bar; when
 * the bar is full, the player glows and leans back, then fires one large orange shot that flings
 * the enemy away. Build creates the pieces once, and Animate recomputes each of them from t alone.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Haymaker: taking hits fills a charge bar, and once it is full one enormous shot knocks the enemy away.
    /// </summary>
    public class HaymakerArt : CardArtAnimation
    {
        private static readonly Vector2 Me = new Vector2(0.27f, 0.35f), Enemy = new Vector2(0.78f, 0.35f);
        private static readonly Color Orange = new Color(1f, 0.55f, 0.1f);
        private const int Hits = 4;
        /// <summary>
        /// Hit i leaves at 0.10 + i * Every and lands Travel later, at 0.32, 0.62, 0.92 and 1.22 s,
        /// so the bar is full from 1.22 s until FireAt.
        /// </summary>
        private const float Every = 0.30f, Travel = 0.22f, ChargeAt = 1.35f, FireAt = 1.8f;

        private Image _glow, _player, _enemy, _barBack, _bar, _shot;
        private readonly Image[] _incoming = new Image[Hits];
        protected override float Loop => 2.9f;

        protected override void Build()
        {
            _glow = Piece("orb", Orange);
            _player = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            _barBack = Piece("square", new Color(0.12f, 0.08f, 0.05f));
            _bar = Piece("square", Orange);
            for (int i = 0; i < Hits; i++) _incoming[i] = Piece("bullet", EnemyColor);
            _shot = Piece("bullet", Orange);
        }

        protected override void Animate(float t)
        {
            int arrived = 0;
            float flashGone = 0f;
            for (int i = 0; i < Hits; i++)
            {
                float k = Phase(t, 0.10f + i * Every, Travel);
                if (k > 0f && k < 1f)
                    Place(_incoming[i], Vector2.Lerp(Enemy - new Vector2(0.08f, 0f), Me + new Vector2(0.07f, (i - 1.5f) * 0.02f), k), 0.05f, 180f, 1f, 1.5f);
                else Hide(_incoming[i]);
                // flashGone keeps the strongest recoil among the landed hits, each fading over
                // 0.15 s after it arrives, and nudges the player left below.
                if (k >= 1f) { arrived++; flashGone = Mathf.Max(flashGone, 1f - Phase(t, 0.10f + i * Every + Travel, 0.15f)); }
            }

            float charge = Mathf.Clamp01(arrived / (float)Hits) * (1f - Phase(t, FireAt, 0.05f));
            float loaded = Phase(t, ChargeAt, 0.45f);
            bool full = charge >= 1f;
            float flicker = 0.5f + 0.5f * Mathf.Sin(t * 18f);

            if (full)
                Place(_glow, Me, 0.3f + 0.05f * flicker, 0f, 0.3f + 0.3f * flicker);
            else Hide(_glow);

            Place(_player, Me + new Vector2((full ? -0.03f * loaded : 0f) - 0.01f * flashGone, 0f), 0.22f, 0f);

            // the charge bar
            Vector2 barPos = Me + new Vector2(0f, -0.17f);
            PlaceBox(_barBack, barPos, new Vector2(0.26f / Aspect, 0.035f));
            if (charge > 0f)
            {
                Tint(_bar, full ? Color.Lerp(Orange, new Color(1f, 0.9f, 0.6f), flicker * 0.5f) : Orange);
                // Shifting the centre left by half the missing width pins the fill to the bar's
                // left end: at charge 0.5 the width is 0.13 / Aspect and the centre moves 0.065 /
                // Aspect left.
                PlaceBox(_bar, barPos - new Vector2(0.26f * (1 - charge) / 2f / Aspect, 0f), new Vector2(0.26f * charge / Aspect, 0.035f));
            }
            else Hide(_bar);

            // the shot
            float s = Phase(t, FireAt, 0.20f);
            if (s > 0f && s < 1f)
                Place(_shot, Vector2.Lerp(Me + new Vector2(0.1f, 0f), Enemy, s), 0.13f, 0f, 1f, 1.5f);
            else Hide(_shot);

            float back = Phase(t, 2f, 0.6f);
            // The knockback starts as the shot lands at 2.0 s: over 0.6 s the enemy slides 0.5
            // right, arcs up to 0.25 at the midpoint and spins through -400 degrees.
            Vector2 p = Enemy + new Vector2(0.5f * EaseOut(back), 0.25f * Mathf.Sin(back * Mathf.PI));
            Place(_enemy, p, 0.22f, -400f * back);
            if (back > 0f && back < 1f) Shake(0.02f * (1f - back));
        }
    }
}
