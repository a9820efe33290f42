/*
 * Loops enemies appearing one by one around a player who grows with each arrival, with an arrow
 * popping above the player's head each time. The summed spring progress of the enemies sets the
 * player's size, and the latest arrival sets when the arrow pops. Enemies and player fade out near
 * the end of the loop.
 */
using UnityEngine;

namespace LanroRex.Art
{
    public class StrengthInNumbersArt : CardArtAnimation
    {
        private static readonly Vector2 Center = new(0.5f, 0.32f);

        /// <summary>
        /// Offsets from Center for each enemy, in arrival order.
        /// </summary>
        private static readonly Vector2[] Enemies = {
            new(-0.62f, -0.12f),
            new(0.62f, -0.12f),
            new(-0.5f, 0.38f),
            new(0.5f, 0.38f),
            new(0f, 0.6f),
        };

        private const float First = 0.3f;
        private const float Every = 0.5f;
        private const float PlayerSize = 0.2f;
        private const float Growth = 0.14f;
        private const float EnemySize = 0.15f;

        protected override float Loop => 4f;

        private UnityEngine.UI.Image _player;
        private UnityEngine.UI.Image _arrow;
        private UnityEngine.UI.Image[] _enemies;

        protected override void Build()
        {
            _enemies = new UnityEngine.UI.Image[Enemies.Length];
            for (int i = 0; i < _enemies.Length; i++)
                _enemies[i] = Piece("player", EnemyColor);
            _player = Piece("player", PlayerColor);
            _arrow = Piece("arrow", new Color(0.3f, 0.85f, 0.4f));
        }

        protected override void Animate(float t)
        {
            // Enemies and player fade out from 3.6 s over 0.35 s.
            float fade = 1f - Phase(t, Loop - 0.4f, 0.35f);

            float stack = 0f;
            float last = -1f;
            for (int i = 0; i < Enemies.Length; i++)
            {
                // Enemy i appears at 0.3 + 0.5i s (0.3, 0.8, 1.3, 1.8 and 2.3) and springs in over
                // 0.4 s.
                float local = First + i * Every;
                float grow = Phase(t, local, 0.4f);
                if (grow <= 0f)
                {
                    Hide(_enemies[i]);
                    continue;
                }
                Place(_enemies[i], Shift(Center, Enemies[i]), EnemySize * Spring(grow), 0f, fade);
                stack += Spring(grow);
                last = local;
            }

            // With all five Spring values at 1, size is 0.2 * (1 + 0.14 * 5) = 0.34.
            float size = PlayerSize * (1f + Growth * stack);
            // Raising the centre by size / 2 keeps the player's bottom at Center.y - 0.10 as it
            // grows.
            Place(_player, new Vector2(Center.x, Center.y - 0.10f + size / 2f), size, 0f, fade);

            // last stays -1 until an enemy appears, which keeps the arrow hidden. After that, the
            // arrow rises 0.12 and fades as 1 - pop² over the 0.45 s after the latest arrival.
            float pop = last >= 0f ? Phase(t, last, 0.45f) : 1f;
            if (pop < 1f)
            {
                Vector2 at = new(Center.x, Center.y + size / 2f + 0.08f + 0.12f * pop);
                Place(_arrow, at, 0.14f, 0f, 1f - pop * pop);
            }
            else
                Hide(_arrow);
        }
    }
}
