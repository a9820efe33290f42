/*
 * Animates thorns punishing an attacker. The enemy's bullet crosses to the player between 0.2 s
 * and 0.5 s. Then the enemy flinches for 0.15 s while five thorns snap into it over 0.06 s and
 * shake while stuck; from 0.6 s after the hit, they drop and fade over 0.2 s.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// The enemy shoots the player; thorns then spring into the attacker,
    /// quiver for a moment and fall away.
    /// </summary>
    public class ThornsArt : CardArtAnimation
    {
        private const float Size = 0.26f;
        private const float Shot = 0.3f;
        private const float Stuck = 0.6f;
        private static readonly Vector2 Me = new Vector2(0.30f, 0.34f);
        private static readonly Vector2 Enemy = new Vector2(0.68f, 0.34f);
        private static readonly Color Green = new Color(0.45f, 0.8f, 0.3f);
        private readonly Image[] _thorns = new Image[5];
        private Image _me;
        private Image _enemy;
        private Image _bullet;
        private Image _ring;
        private Image _flash;

        protected override float Loop => 2.2f;

        protected override void Build()
        {
            _ring = Piece("ring", new Color(Green.r, Green.g, Green.b, 0.35f));
            _flash = Piece("orb", new Color(1f, 0.3f, 0.3f));
            _me = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            _bullet = Piece("bullet", EnemyColor);
            for (int i = 0; i < _thorns.Length; i++)
            {
                _thorns[i] = Piece("thorn");
            }
        }

        protected override void Animate(float t)
        {
            Place(_ring, Me, 0.95f + (0.03f * Mathf.Sin(t * 4f)), 0f, 1f, 1f, 1f);
            Place(_me, Me, Size, 0f, 1f, 1f, 1f);

            float f = Phase(t, 0.2f, Shot);
            if (f > 0f && f < 1f)
            {
                Place(_bullet, Vector2.Lerp(Shift(Enemy, new Vector2(-0.14f, 0f)), Shift(Me, new Vector2(0.12f, 0f)), f), 0.06f, 180f, 1f, 1f, 1f);
            }
            else
            {
                Hide(_bullet);
            }

            // body counts seconds from 0.5 s, when the shot lands (0.2 s start plus 0.3 s flight).
            // Thorns show only for the first 0.8 s of it.
            float body = t - 0.5f;
            bool struck = body >= 0f && body < 0.8f;
            bool flinch = body >= 0f && body < 0.15f;
            Place(_enemy, Shift(Enemy, new Vector2(flinch ? 0.02f : 0f, 0f)), Size, flinch ? -8f : 0f, 1f, 1f, 1f);
            if (flinch)
            {
                Place(_flash, Enemy, 0.42f, 0f, 0.5f, 1f, 1f);
            }
            else
            {
                Hide(_flash);
            }

            // Five thorns snap into the attacker, quiver, then drop away.
            float land = Mathf.Clamp01(body / 0.06f);
            float fall = Mathf.Clamp01((body - Stuck) / 0.2f);
            for (int i = 0; i < _thorns.Length; i++)
            {
                if (!struck)
                {
                    Hide(_thorns[i]);
                    continue;
                }

                // Angles sit 0.38 rad apart around pi. Thorn 2 points straight left, on the
                // enemy's side facing the player, and the outer thorns are 0.76 rad above and
                // below it.
                float angle = Mathf.PI + ((i - 2) * 0.38f);
                var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                // Thorns start 0.10 further out and close in to 0.17 from the enemy centre as land
                // reaches 1. Once falling, they sink by 0.3 * fall squared and stop shaking.
                float reach = 0.13f + 0.04f + (1f - land) * 0.10f;
                Vector2 at = Shift(Enemy, dir * reach + (Vector2.down * 0.3f * fall * fall));
                float shake = fall > 0f ? 0f : Mathf.Sin(t * 60f + i) * 4f;
                Place(_thorns[i], at, 0.04f, (angle * Mathf.Rad2Deg) + 180f + shake, 1f - fall, 1f, 1f);
            }
        }
    }
}
