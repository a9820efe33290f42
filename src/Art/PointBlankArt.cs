/*
 * The shooter fires a small bullet from far away that only sparks on the enemy. It then walks up
 * close for a second, bigger shot that explodes and knocks the enemy back, and walks back to
 * reset. The player's position is computed first because both shots and the red ring follow it.
 * The timing is: first shot 0.25–0.55, walk 0.9–1.4, second shot 1.55–1.65, and return from 2.2.
 */
using UnityEngine;

namespace LanroRex.Art
{
    public class PointBlankArt : CardArtAnimation
    {
        private static readonly Vector2 Far = new Vector2(0.14f, 0.42f);
        private static readonly Vector2 Near = new Vector2(0.5f, 0.42f);
        private static readonly Vector2 Enemy = new Vector2(0.8f, 0.42f);
        private static readonly Color Red = new Color(1f, 0.2f, 0.15f);
        private const float Shot1 = 0.25f, Travel1 = 0.3f;
        /// <summary>
        /// The walk starts at 0.9, after the first shot's spark has ended at 0.75.
        /// </summary>
        private const float Walk = 0.5f + 0.4f;
        private const float WalkTime = 0.5f;
        private const float Shot2 = 1.55f;
        private const float Travel2 = 0.1f;

        private UnityEngine.UI.Image _ring, _player, _enemy, _bullet, _spark, _boom;
        protected override float Loop => 2.6f;

        protected override void Build()
        {
            _ring = Piece("ring", Red);
            _enemy = Piece("player", EnemyColor);
            _player = Piece("player", PlayerColor);
            _bullet = Piece("bullet", new Color(1f, 0.9f, 0.4f));
            _spark = Piece("spark", new Color(1f, 0.85f, 0.35f));
            _boom = Piece("boom", new Color(1f, 0.45f, 0.15f));
        }

        protected override void Animate(float t)
        {
            Vector2 me = Vector2.Lerp(Far, Near, EaseInOut(Phase(t, Walk, WalkTime)));
            // From 2.2 this replaces the walk position, so the player is back at Far when the loop
            // restarts.
            if (t > 2.2f)  // steps back to reset for the loop
                me = Vector2.Lerp(Near, Far, EaseInOut(Phase(t, 2.2f, 0.4f)));
            Place(_player, me, 0.2f, 0f, 1f, 1f);
            Place(_ring, me, 0.62f, 0f, 0.35f + 0.1f * Mathf.Sin(t * 6f));

            float f1 = (t - Shot1) / Travel1;
            float f2 = (t - Shot2) / Travel2;
            // The start point follows the player, so the second shot has a much shorter path,
            // while dest stays 0.08 short of the enemy.
            Vector2 from = me + new Vector2(0.1f, 0.02f);
            Vector2 dest = Enemy - new Vector2(0.08f, 0f);
            // The two shot windows never overlap, so one bullet image serves both shots, and the
            // second is drawn slightly larger.
            if (f1 >= 0f && f1 < 1f)
                Place(_bullet, Vector2.Lerp(from, dest, f1), 0.04f, 0f, 1f, 1.6f);
            else if (f2 >= 0f && f2 < 1f)
                Place(_bullet, Vector2.Lerp(from, dest, f2), 0.05f, 0f, 1f, 1.6f);
            else
                Hide(_bullet);

            float f3 = Phase(t, Shot1 + Travel1, 0.2f);
            if (f3 > 0f && f3 < 1f)
                Place(_spark, dest, 0.08f * (1f - f3), t * 600f);
            else
                Hide(_spark);

            float f4 = Phase(t, Shot2 + Travel2, 0.35f);
            if (f4 > 0f && f4 < 1f)
            {
                // The explosion grows to Travel1 (0.3) as it fades, with a screen shake that
                // weakens over its 0.35.
                Place(_boom, dest + new Vector2(0.02f, 0f), Travel1 * EaseOut(f4), f4 * 60f,
                    1f - f4);
                Shake(0.025f * (1f - f4));
            }
            else
                Hide(_boom);

            // The first shot only nudges the enemy up to 0.012. The second pushes it 0.1 and tilts
            // it, easing back between 2.15 and 2.55.
            float nudge = f3 > 0f && f3 < 1f ? 0.012f * (1f - f3) : 0f;
            float recoil = Phase(t, Shot2 + Travel2, 0.3f) *
                           (1f - EaseInOut(Phase(t, 2.15f, 0.4f)));
            Place(_enemy, Enemy + new Vector2(nudge + 0.1f * EaseOut(recoil), 0.05f *
                Mathf.Sin(recoil * Mathf.PI)), 0.2f, -25f * Mathf.Sin(recoil * Mathf.PI));
        }
    }
}
