/*
 * Loops a player dropping onto a block of ground and landing with a squash. A crack then shows,
 * four rocks are flung up and fall back, two dust puffs spread to either side, and the view shakes
 * briefly. Before Fall, Animate draws only the drop and hides everything else. After that, all
 * impact effects are measured from c, the time since landing. GroundTop is the surface that both
 * the player and the debris start from.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    public class EarthquakeArt : CardArtAnimation
    {
        private const float GroundSize = 0.3f;
        private const float PlayerSize = 0.26f;
        private const float Fall = 0.5f;

        private static readonly Vector2 Ground = new Vector2(0.5f, 0.12f);

        private static readonly Vector2[] RockVelocities =
        {
            new Vector2(-0.9f, 1.4f), new Vector2(0.8f, 1.6f), new Vector2(-0.4f, 1.9f), new Vector2(1.1f, 1.1f),
        };

        private Image _ground;
        private Image _crack;
        private Image _player;
        private Image[] _rocks;
        private Image[] _dust;

        protected override float Loop => 2.8f;

        /// <summary>
        /// The top of the ground image, less a ninth of its size: 0.12 + 0.15 - 0.0333 ≈ 0.237.
        /// </summary>
        private float GroundTop => Ground.y + GroundSize / 2f - GroundSize / 9f;

        protected override void Build()
        {
            _dust = new[] { Piece("smoke", new Color(0.6f, 0.45f, 0.3f)), Piece("smoke", new Color(0.6f, 0.45f, 0.3f)) };
            _ground = Piece("ground");
            _crack = Piece("crack");
            _rocks = new Image[RockVelocities.Length];
            for (int k = 0; k < _rocks.Length; k++) _rocks[k] = Piece("rock");
            _player = Piece("player", PlayerColor);
        }

        protected override void Animate(float t)
        {
            Place(_ground, Ground, GroundSize);

            // The centre height that puts the player's base on GroundTop: 0.237 + 0.13 ≈ 0.367.
            float rest = GroundTop + PlayerSize / 2f;
            if (t < Fall)
            {
                // Squaring a makes the fall from 1.2 speed up toward the ground.
                float a = t / Fall;
                Place(_player, new Vector2(0.5f, Mathf.Lerp(1.2f, rest, a * a)), PlayerSize, 0f, 1f, 0.9f, 1.15f);
                Hide(_crack);
                foreach (var r in _rocks) Hide(r);
                foreach (var d in _dust) Hide(d);
                // The early return keeps the landing effects below from running during the fall.
                return;
            }

            float c = t - Fall;
            // spring is 1 - Spring over the first 0.5 s after landing. It lowers the body by up to
            // 0.05, widens it by up to 35% and flattens it by up to 30%.
            float spring = 1f - Spring(Mathf.Clamp01(c / 0.5f));
            Place(_player, new Vector2(0.5f, rest - 0.05f * spring), PlayerSize, 0f, 1f,
                1f + 0.35f * spring, 1f - 0.3f * spring);

            // The crack fades out over 0.4 s starting at Loop - 0.5 = 2.3 s.
            Place(_crack, Ground, GroundSize, 0f, 1f - Phase(t, Loop - 0.5f, 0.4f));

            for (int k = 0; k < _rocks.Length; k++)
            {
                Vector2 v = RockVelocities[k];
                // Each rock follows x = vx·c and y = vy·c - 2.6·c². Rock 0, for example, peaks at
                // c = 1.4 / 5.2 ≈ 0.27 s.
                Vector2 at = Shift(new Vector2(0.5f, GroundTop), new Vector2(v.x * c, v.y * c - 2.6f * c * c));
                // A rock is hidden once it falls more than 0.05 below the surface.
                if (at.y < GroundTop - 0.05f) Hide(_rocks[k]);
                else Place(_rocks[k], at, 0.09f, c * 400f * (k % 2 == 0 ? 1f : -1f));
            }

            for (int k = 0; k < _dust.Length; k++)
            {
                // Both puffs share one 1.2 s progress, and k picks the side they drift to.
                float u = Phase(c, 0f, 1.2f);
                Vector2 at = Shift(new Vector2(0.5f, GroundTop + 0.06f),
                    new Vector2((k == 0 ? -1f : 1f) * 0.45f * EaseOut(u), 0.05f * u));
                Place(_dust[k], at, Mathf.Lerp(0.15f, 0.35f, u), 0f, 0.8f * (1f - u));
            }

            // The shake starts at 0.045 and shrinks to nothing over 0.35 s after landing.
            if (c < 0.35f) Shake(0.045f * (1f - c / 0.35f));
        }
    }
}
