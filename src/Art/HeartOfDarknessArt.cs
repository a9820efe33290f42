using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Heart of Darkness: a dark field spreads over the arena, leaving only a small point of light where
    /// the enemy stands. The player walks towards the enemy and fades in the dark until close to the light.
    /// </summary>
    public class HeartOfDarknessArt : CardArtAnimation
    {
        private static readonly Color Heart = new Color(0.25f, 0.05f, 0.30f);
        private const float Ground = 0.12f;
        private const float StartX = 0.18f, EnemyX = 0.80f, StopX = 0.69f;
        /// <summary>
        /// Flood 0.7–1.0 s, walk 1.1–2.3 s, lift 2.7–3.1 s, all inside the 3.7 s loop.
        /// </summary>
        private const float FloodAt = 0.7f, Flood = 0.3f,
                            WalkAt = 1.1f, Walk = 1.2f,
                            LiftAt = 2.7f, Lift = 0.4f;
        private const float LightRadius = 0.20f;

        private Image _ground, _dark, _light, _enemy, _player, _heart;
        protected override float Loop => 3.7f;

        protected override void Build()
        {
            _ground = Piece("ground");
            _dark = Piece("disc", new Color(0.02f, 0.01f, 0.04f));
            _light = Piece("disc", new Color(0.55f, 0.55f, 0.60f));
            _enemy = Piece("player", EnemyColor);
            _player = Piece("player", PlayerColor);
            _heart = Piece("heart", Heart);
        }

        protected override void Animate(float t)
        {
            PlaceBox(_ground, new Vector2(0.5f, 0.06f), new Vector2(Aspect * 1.1f, Ground));

            // the darkness spreads from where the heart stands
            float aura = EaseOut(Phase(t, FloodAt, Flood)) * (1f - Phase(t, LiftAt, Lift));
            // The darkness grows from the heart's start point, 0.45 up, not from the enemy.
            Vector2 source = new Vector2(StartX, Ground + 0.33f);
            if (aura > 0f)
            {
                Place(_dark, source, 3.5f * EaseOut(Phase(t, FloodAt, Flood)), 0f, 0.95f * aura);
                // and there is a point of light where the enemy is
                Place(_light, new Vector2(EnemyX, 0.22f), 0.4f, 0f, 0.25f * aura);
            }
            else { Hide(_dark); Hide(_light); }

            // the enemy beneath the light
            Place(_enemy, new Vector2(EnemyX, 0.22f), 0.20f, 6f * aura * Mathf.Sin(t * 9f));

            // and the player walks towards it, faded while out of the light
            float x = Mathf.Lerp(StartX, StopX, EaseInOut(Phase(t, WalkAt, Walk)));
            // The player only bobs while walking.
            float step = t > WalkAt && t < WalkAt + Walk ? 0.012f * Mathf.Abs(Mathf.Sin(t * 14f)) : 0f;
            // This is 0 while the player's distance to the enemy, scaled by Aspect, is beyond
            // LightRadius, and 1 once it is 0.05 inside. At Aspect 1, StopX sits 0.11 away, so the
            // player ends fully lit.
            float reached = Mathf.Clamp01((LightRadius - (EnemyX - x) * Aspect) / 0.05f);
            // The floor of 0.08 keeps the player faintly visible in full darkness. With no
            // darkness the player is at full strength.
            float colour = Mathf.Lerp(1f, Mathf.Max(0.08f, reached), aura);
            Place(_player, new Vector2(x, 0.22f + step), 0.20f, 0f, colour);

            // the heart beats twice and follows the player
            float beat = Beat(t, 0.15f) + Beat(t, 0.5f);
            // The heart tracks the player's horizontal progress from its start point.
            Vector2 home = source + new Vector2(x - StartX, 0f);
            // Fades out over 1.0–1.3 s and back in from 3.1 s. The clamp keeps the sum within 0–1.
            Place(_heart, home, 0.13f * (1f + 0.35f * beat), 0f,
                Mathf.Clamp01(1f - Phase(t, 1.0f, Flood) + Phase(t, 3.1f, 0.3f)));
        }

        private static float Beat(float t, float at)
        {
            float k = Phase(t, at, 0.25f);
            // This is a single half-sine pulse over 0.25 s and 0 outside it. The beats at 0.15 and
            // 0.5 never overlap, so the heart grows at most 1.35×.
            return k > 0f && k < 1f ? Mathf.Sin(k * Mathf.PI) : 0f;
        }
    }
}
