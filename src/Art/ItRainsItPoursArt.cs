/*
 * Loops a 4.4-second scene in two halves. Before Half, acid rain falls on the opponent. After
 * Half, a lava sheet rises from the bottom past their platform and then drops back. Animate turns
 * t into a flag for the half and a local time s, and each effect reads these to decide whether it
 * shows. Either hazard sets a pulsing hurt value, which blends the opponent's tint toward that
 * hazard's colour.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Acid rain falls on the opponent for the first half; in the second half lava rises
    /// over their platform and sinks again. The opponent flushes with whatever hurts them.
    /// </summary>
    public class ItRainsItPoursArt : CardArtAnimation
    {
        private static readonly Color Acid = new Color(0.35f, 1f, 0.25f);
        private static readonly Color Lava = new Color(1f, 0.35f, 0.05f);
        private static readonly Vector2 Me = new Vector2(0.3f, 0.3f);
        private static readonly Vector2 Enemy = new Vector2(0.72f, 0.42f);
        private const int Drops = 12;
        private const int Bubbles = 5;
        /// <summary>
        /// Length of each half, equal to half of Loop.
        /// </summary>
        private const float Half = 2.2f;

        private Image _cloud;
        private Image _cloud2;
        private Image _lava;
        private Image _surface;
        private Image _platform;
        private Image _player;
        private Image _enemy;
        private Image[] _drops;
        private Image[] _bubbles;

        protected override float Loop => 4.4f;

        protected override void Build()
        {
            _cloud = Piece("smoke", new Color(0.3f, 0.45f, 0.25f));
            _cloud2 = Piece("smoke", new Color(0.25f, 0.38f, 0.2f));
            _drops = new Image[Drops];
            for (var i = 0; i < Drops; i++) _drops[i] = Piece("square", Acid);
            _platform = Piece("square", new Color(0.4f, 0.36f, 0.34f));
            _enemy = Piece("player", EnemyColor);
            _player = Piece("player", PlayerColor);

            _lava = Piece("square", new Color(0.9f, 0.25f, 0.03f));
            _surface = Piece("square", new Color(1f, 0.7f, 0.15f));
            _bubbles = new Image[Bubbles];
            for (var i = 0; i < Bubbles; i++)
                _bubbles[i] = Piece("orb", new Color(1f, 0.8f, 0.3f));
        }

        protected override void Animate(float t)
        {
            var second = t >= Half;
            // Time since the start of the current half, so both halves can use timings that start
            // at 0.
            var s = second ? t - Half : t;

            var hurt = 0f;

            PlaceBox(_platform, new Vector2(Enemy.x, Enemy.y - 0.13f), new Vector2(0.4f, 0.05f));

            // the clouds gather for the rain and clear for the lava
            var sky = second ? 1f - Phase(s, 0f, 0.3f) : Phase(s, 0f, 0.3f);
            Place(_cloud, new Vector2(0.55f, 0.9f), 0.45f, 0f, 0.9f * sky, 2.2f);
            Place(_cloud2, new Vector2(0.75f, 0.85f), 0.35f, 0f, 0.9f * sky, 2f);

            for (var i = 0; i < Drops; i++)
            {
                // Drops show only in the first half and only after 0.3 s, once the clouds have
                // gathered.
                if (second || s < 0.3f) { Hide(_drops[i]); continue; }
                // Hash offsets give each drop its own phase and column, so the twelve drops fall
                // staggered. At speed 1.8 a drop crosses from 0.82 down to 0.2 in about 0.56 s,
                // then wraps back to the top.
                var fall = Mathf.Repeat(s * 1.8f + Hash(i), 1f);
                var x = 0.45f + Hash(i + 20) * 0.5f;
                PlaceBox(_drops[i], new Vector2(x, Mathf.Lerp(0.82f, 0.2f, fall)), new Vector2(0.012f, 0.07f), 0f, 0.85f);
            }

            // The pulse starts 0.4 s into the rain; 0.5 + 0.5 sin keeps hurt between 0 and 1.
            if (!second && s > 0.4f) hurt = 0.5f + 0.5f * Mathf.Sin(s * 18f);

            // the lava rises slowly, then drops back quickly
            var up = second ? EaseInOut(Phase(s, 0.1f, 1.4f)) : 0f;
            var back = second ? Phase(s, 1.9f, 0.3f) : 1f;
            // In the first half up is 0 and back is 1, so the surface sits at 0. In the second
            // half it climbs toward 0.55, and the (1 − back) factor pulls it down again from s =
            // 1.9.
            var surface = Mathf.Lerp(-0.02f, 0.55f, up) * (1f - back);
            // Zero throughout the first half, which zeroes the value the lava, its surface and the
            // bubbles are placed with.
            var glow = second ? 0.72f : 0f;
            // Centring the body at half the surface height, with that same height, keeps its
            // bottom at 0; Max stops the −0.02 starting level from giving a negative height.
            PlaceBox(_lava, new Vector2(0.5f, surface / 2f), new Vector2(Aspect * 1.1f, Mathf.Max(0f, surface)), 0f, glow);
            PlaceBox(_surface, new Vector2(0.5f, surface), new Vector2(Aspect * 1.1f, 0.025f + 0.008f * Mathf.Sin(t * 9f)), 0f, glow);
            for (var i = 0; i < Bubbles; i++)
            {
                // Each bubble rises 0.05 from just below the surface, swelling and then shrinking
                // by the sine, and fades as its cycle ends.
                var cycle = Mathf.Repeat(t * 1.3f + Hash(i + 40), 1f);
                Place(_bubbles[i], new Vector2(0.1f + Hash(i + 50) * 0.8f, surface - 0.03f + cycle * 0.05f),
                      0.05f * Mathf.Sin(cycle * Mathf.PI), 0f, glow * (1f - cycle));
            }
            // Lava hurts only once its surface passes 0.32, which is 0.1 below the opponent's
            // height.
            if (second && surface > Enemy.y - 0.1f) hurt = 0.5f + 0.5f * Mathf.Sin(s * 18f);

            // With hurt at 0 the plain enemy colour stays; the half picks whether the blend goes
            // toward lava or acid.
            Tint(_enemy, Color.Lerp(EnemyColor, second ? Lava : Acid, hurt));
            Place(_enemy, Enemy, 0.2f);
            Place(_player, Me, 0.22f);
        }
    }
}
