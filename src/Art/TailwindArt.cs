using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// The player runs with the wind at its back and fires a shot that speeds up
    /// and stretches as it goes, while gusts sweep past.
    /// </summary>
    public class TailwindArt : CardArtAnimation
    {
        private const int Gusts = 6;
        private const float Y = 0.32f;
        private const float PlayerSize = 0.22f;
        private const float ShootAt = 0.9f;
        private const float ShotTime = 0.7f;
        private static readonly Color Wind = new Color(0.75f, 0.9f, 1f);
        private Image _player;
        private Image _bullet;
        private Image[] _gusts;

        protected override float Loop => 2.4f;

        protected override void Build()
        {
            _gusts = new Image[Gusts];
            for (int i = 0; i < Gusts; i++)
            {
                _gusts[i] = Piece("square", Wind);
            }

            _player = Piece("player", PlayerColor);
            _bullet = Piece("bullet", new Color(1f, 0.9f, 0.5f));
        }

        protected override void Animate(float t)
        {
            float fade = 1f - Phase(t, Loop - 0.3f, 0.3f);

            // Wind sweeps off to the right, always with the shot.
            for (int i = 0; i < Gusts; i++)
            {
                float speed = 0.8f + (Hash(i) * 0.6f);
                // Repeating over 1.4 and subtracting 0.2 spans -0.2 to 1.2, so each gust wraps
                // fully off-card on both sides.
                float x = Mathf.Repeat((Time01 * speed * 2f) + Hash(i + 10), 1.4f) - 0.2f;
                float y = 0.15f + (Hash(i + 20) * 0.7f);
                PlaceBox(_gusts[i], new Vector2(x, y), new Vector2(0.18f + (0.1f * Hash(i + 30)), 0.010f), 0f, 0.5f * fade);
            }

            float e = Phase(t, 0f, 1.2f);
            float px = Mathf.Lerp(0.12f, 0.35f, EaseOut(e));
            // The absolute sine makes a hop that only rises above the run line.
            float hop = Mathf.Abs(Mathf.Sin(t * 14f)) * 0.02f;
            Place(_player, new Vector2(px, Y + hop), PlayerSize, -8f, fade, 1f, 1f);

            // The shot accelerates and stretches as it flies off the right edge.
            float f = Phase(t, ShootAt, ShotTime);
            // This early return must stay at the end of the method, or anything placed after it is
            // skipped.
            if (f <= 0f || f >= 1f)
            {
                Hide(_bullet);
                return;
            }

            // Squaring f makes the shot accelerate. It leaves from 0.1 ahead of the player's
            // current x.
            float bx = Mathf.Lerp(px + 0.1f, 1.15f, f * f);
            // Horizontal scale grows from 1 to 4 over the flight.
            Place(_bullet, new Vector2(bx, Y), 0.07f, 0f, fade, 1f + (3f * f), 1f);
        }
    }
}
