/*
 * Animates a fall and then an impact. Before Fall, the player drops with a squared lerp while the
 * crack, rocks and dust are hidden. After Fall, the player squashes on landing, the crack fades
 * near the end of the loop, four rocks follow ballistic paths and two dust clouds spread out in
 * opposite directions. Both branches place or hide every image, so no image keeps the pose it had
 * in an earlier frame. The shake runs only during the first 0.35 after landing.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>The player drops in, then slams down and everything shakes — rocks leap off the ground
    /// and dust puffs out as a crack opens behind them.</summary>
    public class EarthquakeArt : CardArtAnimation
    {
        private static readonly Vector2 Ground = new(0.5f, 0.12f);
        private static readonly Vector2[] RockVelocities =
        {
            new(-0.9f, 1.4f), new(0.8f, 1.6f), new(-0.4f, 1.9f), new(1.1f, 1.1f),
        };
        private const float GroundSize = 0.3f;
        private const float PlayerSize = 0.26f;
        private const float Fall = 0.5f;

        private Image _ground;
        private Image _crack;
        private Image _player;
        private Image[] _rocks;
        private Image[] _dust;

        protected override float Loop => 2.8f;
        /// <summary>
        /// This is the ground's top edge: the centre, plus half the size, minus a ninth of the
        /// size. Here that is 0.12 + 0.15 - 0.0333 = 0.2367.
        /// </summary>
        private float GroundTop => Ground.y + GroundSize * 0.5f - GroundSize / 9f;

        protected override void Build()
        {
            _dust = new[] { Piece("smoke", new Color(0.6f, 0.45f, 0.3f)), Piece("smoke", new Color(0.6f, 0.45f, 0.3f)) };
            _ground = Piece("ground");
            _crack = Piece("crack");
            _rocks = new Image[RockVelocities.Length];
            for (var i = 0; i < _rocks.Length; i++) _rocks[i] = Piece("rock");
            _player = Piece("player", PlayerColor);
        }

        protected override void Animate(float t)
        {
            Place(_ground, Ground, GroundSize);

            // The player's centre rests half its size above the ground top: 0.2367 + 0.13 =
            // 0.3667.
            var hover = GroundTop + PlayerSize * 0.5f;
            if (t < Fall)
            {
                // Squaring the progress makes the drop start slow and speed up; at t = 0.25, fall
                // is 0.5 and the lerp weight is 0.25.
                var fall = t / Fall;
                Place(_player, new Vector2(0.5f, Mathf.Lerp(1.2f, hover, fall * fall)), PlayerSize, 0f,
                    1f, 0.9f, 1.15f);
                Hide(_crack);
                foreach (var rock in _rocks) Hide(rock);
                foreach (var dust in _dust) Hide(dust);
                return;
            }

            var age = t - Fall;
            // impact feeds the landing pose. The player is lowered by 0.05 * impact, its x scale
            // argument grows by 0.35 * impact, and its y argument shrinks by GroundSize * impact.
            var impact = 1f - Spring(Mathf.Clamp01(age / Fall));
            Place(_player, new Vector2(0.5f, hover - 0.05f * impact), PlayerSize, 0f,
                1f, 1f + 0.35f * impact, 1f - GroundSize * impact);
            // The crack's alpha argument falls from 1 over a window that starts at Loop - Fall =
            // 2.3 and lasts 0.4.
            Place(_crack, Ground, GroundSize, 0f, 1f - Phase(t, Loop - Fall, 0.4f));

            for (var i = 0; i < _rocks.Length; i++)
            {
                Vector2 v = RockVelocities[i];
                Vector2 at = Shift(new Vector2(0.5f, GroundTop),
                    new Vector2(v.x * age, v.y * age - 2.6f * age * age));
                // A rock is hidden once it falls more than 0.05 below the ground top, so it
                // disappears after coming back down.
                if (at.y < GroundTop - 0.05f) { Hide(_rocks[i]); continue; }
                // Even-indexed rocks spin one way and odd-indexed rocks spin the other way.
                Place(_rocks[i], at, 0.09f, age * 400f * (i % 2 == 0 ? 1f : -1f));
            }

            for (var i = 0; i < _dust.Length; i++)
            {
                // p does not depend on i, so both clouds grow and fade together and differ only in
                // their mirrored horizontal direction.
                var p = Phase(age, 0f, 1.2f);
                Vector2 at = Shift(new Vector2(0.5f, GroundTop + 0.06f),
                    new Vector2((i == 0 ? -1f : 1f) * 0.45f * EaseOut(p), 0.05f * p));
                Place(_dust[i], at, Mathf.Lerp(0.15f, 0.35f, p), 0f, 0.8f * (1f - p));
            }

            if (age < 0.35f) Shake(0.045f * (1f - age / 0.35f));
        }
    }
}
