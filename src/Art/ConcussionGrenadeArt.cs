using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Concussion Grenade: you lob one at the enemy, it goes off, the enemy wobbles with stars
    /// spinning round them, and then it fires back - dizzy, over your head.
    /// </summary>
    public class ConcussionGrenadeArt : CardArtAnimation
    {
        private const float Throw = 0.6f;
        private const float Ring = 0.35f;
        private const float Shot = 1.6f;

        private static readonly Color Yellow = new Color(1f, 0.85f, 0.2f);
        private static readonly Vector2 Me = new Vector2(0.2f, 0.28f);
        private static readonly Vector2 Enemy = new Vector2(0.75f, 0.28f);

        private readonly Image[] _stars = new Image[3];
        private Image _me;
        private Image _enemy;
        private Image _grenade;
        private Image _ring;
        private Image _bullet;

        protected override float Loop => 2.6f;

        protected override void Build()
        {
            _ring = Piece("orb", Yellow);
            _me = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            _grenade = Piece("concussiongrenade");
            _bullet = Piece("bullet", EnemyColor);
            for (int i = 0; i < _stars.Length; i++)
                _stars[i] = Piece("twinkle", Yellow);
        }

        protected override void Animate(float t)
        {
            // Fade runs from 2.3 to 2.6 s. The stars and the bullet use it, while the thrower and
            // the enemy stay.
            float fade = 1f - Phase(t, Loop - 0.3f, 0.3f);
            Place(_me, Me, 0.26f);

            // It flies over, spinning, and thuds down.
            float lob = Phase(t, 0, Throw);
            Vector2 there = Shift(Enemy, new Vector2(-0.08f, -0.06f));

            if (lob < 1f)
                Place(_grenade, Vector2.Lerp(Shift(Me, new Vector2(0.1f, 0.08f)), there, lob) + Vector2.up * Mathf.Sin(lob * Mathf.PI) * 0.3f, 0.14f, -lob * 540f);
            else
                Hide(_grenade);

            float ripple = Phase(t, Throw, Ring);

            if (ripple > 0f && ripple < 1f)
                Place(_ring, there, 0.1f + 0.7f * Mathf.Sqrt(ripple), 0f, 0.9f * (1f - ripple));
            else
                Hide(_ring);

            // The shake ends at 0.68, well before the ring finishes at 0.95.
            if (t > Throw && t < 0.68f)
                Shake(0.015f);

            // The enemy is off balance - shaking, and stars turning round them.
            float dizzy = t > Throw ? fade : 0f;
            float wobble = dizzy > 0f ? Mathf.Sin(t * 9f) * 12f : 0f;
            Place(_enemy, Enemy, 0.26f, wobble);

            for (int i = 0; i < _stars.Length; i++)
            {
                if (dizzy <= 0f) { Hide(_stars[i]); continue; }

                // Stars are spaced evenly round the circle, a third of a turn apart with three.
                float round = t * 5f + i * Mathf.PI * 2f / _stars.Length;
                Place(_stars[i], Shift(Enemy, new Vector2(Mathf.Cos(round) * 0.12f, 0.2f + Mathf.Sin(round) * 0.035f)), 0.07f, round * 60f, dizzy);
            }

            // Then it fires back - pointed badly, above your head, so it misses.
            float recover = Phase(t, Shot, 0.8f);

            if (recover > 0f && recover < 1f)
            {
                Vector2 inHand = Shift(Enemy, new Vector2(-0.1f, 0.02f));
                // The bullet flies from 1.6 to 2.4 s, aimed 0.45 above the thrower.
                Place(_bullet, Vector2.Lerp(inHand, new Vector2(Me.x - 0.05f, Me.y + 0.45f), recover), 0.07f, 150f, fade);
            }
            else
                Hide(_bullet);
        }
    }
}
