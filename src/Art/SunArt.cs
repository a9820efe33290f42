/*
 * Loops a glowing player sending rings of light outward past a wall, lighting up an enemy behind
 * it. Rays orbit the sun, and three rings grow and fade in staggered turns. For each ring, Animate
 * estimates how near its edge is to the enemy and whitens the enemy by the strongest match.
 */
using UnityEngine;

namespace LanroRex.Art
{
    public class SunArt : CardArtAnimation
    {
        private static readonly Color Light = new(1f, 0.85f, 0.35f);

        private static readonly Vector2 Center = new(0.32f, 0.45f);
        private static readonly Vector2 Enemy = new(0.85f, 0.45f);

        private const int Rays = 8;
        private const int Rings = 3;
        private const float Every = 0.8f;

        protected override float Loop => 2.4f;

        private UnityEngine.UI.Image _glow;
        private UnityEngine.UI.Image _player;
        private UnityEngine.UI.Image _wall;
        private UnityEngine.UI.Image _enemy;
        private UnityEngine.UI.Image[] _rays;
        private UnityEngine.UI.Image[] _rings;

        protected override void Build()
        {
            _glow = Piece("orb", Light);
            _rays = new UnityEngine.UI.Image[Rays];
            for (int i = 0; i < Rays; i++)
                _rays[i] = Piece("spark", Light);
            _rings = new UnityEngine.UI.Image[Rings];
            for (int i = 0; i < Rings; i++)
                _rings[i] = Piece("bubble", Light);
            _wall = Piece("square", new Color(0.35f, 0.3f, 0.3f));
            _enemy = Piece("player", EnemyColor);
            _player = Piece("player", new Color(1f, 0.7f, 0.2f));
        }

        protected override void Animate(float t)
        {
            // The sun pulses by 5% either way in size.
            float sun = 1f + 0.05f * Mathf.Sin(t * 8f);
            Place(_glow, Center, 0.55f * sun, 0f, 0.5f);

            for (int i = 0; i < Rays; i++)
            {
                // Eight rays, 45 degrees apart at radius 0.22, are turned together by Time01 * 90
                // degrees.
                float angle = Time01 * 90f + i * 360f / Rays;
                Vector2 at = Shift(Center, Rotate(new Vector2(0.22f, 0f), angle));
                Place(_rays[i], at, 0.09f + 0.02f * Mathf.Sin(t * 6f + i), angle, 0.9f);
            }

            float outside = 0f;
            for (int i = 0; i < Rings; i++)
            {
                // The rings are a third of a loop apart. Each grows from 0.2 to 1.3 while its
                // alpha falls from Every (0.8) to 0.
                float local = Mathf.Repeat(t / Loop + (float)i / Rings, 1f);
                float size = Mathf.Lerp(0.2f, 1.3f, local);
                Place(_rings[i], Center, size, 0f, Every * (1f - local));
                // gap compares the ring's reach (0.10 to 0.65, divided by Aspect) with the enemy's
                // distance of 0.53 from the centre. Within 0.04 the enemy lightens; for example,
                // gap 0.02 gives 0.5, scaled by the ring's fade. The strongest ring wins.
                float gap = Mathf.Abs(Mathf.Lerp(0.10f, 0.65f, local) / Aspect - (Enemy.x - Center.x));
                outside = Mathf.Max(outside, Mathf.Clamp01(1f - gap * 25f) * (1f - local));
            }

            PlaceBox(_wall, new Vector2(0.66f, 0.45f), new Vector2(0.05f, 0.5f), 0f);
            Tint(_enemy, Color.Lerp(EnemyColor, Color.white, outside));
            Place(_enemy, Enemy + new Vector2(0f, 0f), 0.2f);
            Place(_player, Center, 0.3f * sun);
        }
    }
}
