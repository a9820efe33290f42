/*
 * Loops a double jump on spring boots: a crouch, a first jump to height 0.28, a second boost to
 * 0.55 with a twinkle, a fall, and a second crouch before the loop restarts. Animate works
 * everything out from t. height follows whichever phase is active, and squeeze compresses the
 * spring and stretches the player. The spring box either stands on the ground or rides under the
 * player.
 */
using UnityEngine;

namespace LanroRex.Art
{
    public class SpringBootsArt : CardArtAnimation
    {
        private const float Ground = 0.1f;
        private const float PlayerSize = 0.22f;
        private const float SpringHeight = 0.12f;
        private const float Squash = 0.3f;
        private const float Rise = 0.45f;
        private const float Second = 0.45f;
        private const float Fall = 0.5f;

        protected override float Loop => 2f;

        private UnityEngine.UI.Image _ground;
        private UnityEngine.UI.Image _spring;
        private UnityEngine.UI.Image _player;
        private UnityEngine.UI.Image _twinkle;

        protected override void Build()
        {
            _ground = Piece("ground");
            _spring = Piece("spring");
            _twinkle = Piece("twinkle", new Color(0.6f, 1f, 0.5f));
            _player = Piece("player", PlayerColor);
        }

        protected override void Animate(float t)
        {
            PlaceBox(_ground, new Vector2(0.5f, Ground / 2f), new Vector2(Aspect * 1.1f, Ground), 0f);

            // squeeze rises to 0.5 and falls back over the first 0.3 s.
            float squeeze = Mathf.Sin(Phase(t, 0f, Squash) * Mathf.PI) * 0.5f;

            float rise = Phase(t, Squash, Rise);
            float second = Phase(t, Squash + Rise, Second);
            float land = Phase(t, 1.2f, Fall);
            float first = 0.28f;
            float apex = 0.55f;
            // Phases are checked newest first. The fall runs from 1.2 s and is quadratic, so it
            // speeds up; otherwise the second jump runs from 0.75 s; otherwise the first jump runs
            // from 0.3 s.
            float height = land > 0f
                ? Mathf.Lerp(apex, 0f, land * land)
                : second > 0f
                    ? Mathf.Lerp(first, apex, EaseOut(second))
                    : first * EaseOut(rise);

            // A second crouch from 1.7 s peaks at 0.4 and ends at 2.0 s, the end of the loop.
            float press = Phase(t, 1.7f, Squash);
            squeeze = Mathf.Max(squeeze, Mathf.Sin(press * Mathf.PI) * 0.4f);

            // Top of the spring. At squeeze 0.5 it is 0.1 + 0.12 * 0.5 = 0.16.
            float stand = Ground + SpringHeight * (1f - squeeze);
            // On the ground, the spring box spans from the ground up to stand. In the air, it
            // keeps a fixed height and hangs just below the player's feet.
            if (height <= 0.01f)
                PlaceBox(_spring, new Vector2(0.5f, (Ground + stand) / 2f), new Vector2(0.16f, stand - Ground));
            else
            {
                float top = stand + height;
                PlaceBox(_spring, new Vector2(0.5f, top - SpringHeight / 2f), new Vector2(0.16f, 0.138f));
            }

            float feet = stand + height + PlayerSize / 2f;
            // At its peak of 0.5, squeeze widens the player by 15% and flattens it by 12.5%.
            Place(_player, new Vector2(0.5f, feet), PlayerSize, 0f, 1f, 1f + squeeze * Squash, 1f - squeeze * 0.25f);

            if (second > 0f && second < 0.6f)
            {
                // The twinkle shows over the first 60% of the second jump: it grows from 0.1 to
                // 0.3, turns 90 degrees and fades. Its y of 0.48 sits near the feet when that jump
                // begins (0.22 + 0.28 = 0.50).
                float k = second / 0.6f;
                Place(_twinkle, new Vector2(0.5f, PlayerSize + first - 0.02f), 0.2f * (0.5f + k), k * 90f, 1f - k);
            }
            else
                Hide(_twinkle);
        }
    }
}
