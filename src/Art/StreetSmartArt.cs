/*
 * Loops a player spotting a target and throwing a magazine at it. A dotted aim line fades in, the
 * magazine wobbles in hand, then flies spinning into the enemy and drops away. Timing is fixed:
 * aiming from 0.3 s, the throw from 0.8 s, and impact at 1.2 s, when the enemy recoils and a spark
 * shows for 0.2 s.
 */
using UnityEngine;

namespace LanroRex.Art
{
    public class StreetSmartArt : CardArtAnimation
    {
        private static readonly Vector2 Me = new(0.22f, 0.3f);
        private static readonly Vector2 Enemy = new(0.8f, 0.42f);

        private const int Dots = 6;
        private const float Aim = 0.3f;
        private const float Wind = 0.5f;
        private const float Fly = 0.4f;

        private readonly UnityEngine.UI.Image[] _dots = new UnityEngine.UI.Image[Dots];

        protected override float Loop => 2.4f;

        private UnityEngine.UI.Image _me;
        private UnityEngine.UI.Image _enemy;
        private UnityEngine.UI.Image _mag;
        private UnityEngine.UI.Image _spark;

        protected override void Build()
        {
            for (int i = 0; i < Dots; i++)
                _dots[i] = Piece("disc", Color.white);
            _me = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            _mag = Piece("magazine");
            _spark = Piece("spark", new Color(1f, 0.9f, 0.5f));
        }

        protected override void Animate(float t)
        {
            Place(_me, Me, 0.26f);
            Vector2 from = Shift(Me, new Vector2(0.05f, 0.12f));
            Vector2 to = Shift(Enemy, new Vector2(-0.06f, 0f));

            // Six dots sit at 1/7 to 6/7 of the way along the throw line and show only from 0.3 to
            // 0.8 s. Their alpha rises from 0.3 to 0.9 while their green falls from 0.9 to 0.4.
            float see = Phase(t, Aim, Wind);
            for (int i = 0; i < Dots; i++)
            {
                if (see > 0f && see < 1f)
                {
                    float f = (i + 1f) / (Dots + 1f);
                    Place(_dots[i], Vector2.Lerp(from, to, f), 0.035f, 0f, 0.3f + 0.6f * see);
                    Tint(_dots[i], new Color(1f, 0.9f - 0.5f * see, 0.3f));
                }
                else
                    Hide(_dots[i]);
            }

            float boom = Phase(t, 0.8f, Fly);
            // The hit window starts as the magazine arrives: 0.8 + Fly = 1.2.
            bool hit = t >= 1.2f && t < 1.2f + 0.2f;

            if (t < 0.8f)
                Place(_mag, from, 0.16f, Mathf.Sin(t * 20f) * 8f * Phase(t, Aim, 0.1f), Phase(t, 0f, 0.15f));
            else if (boom < 1f)
                Place(_mag, Vector2.Lerp(from, to, boom), 0.16f, -boom * 900f);
            else
            {
                // After impact it falls back on a parabola as it fades out. The y offset 0.1k -
                // 0.4k² peaks at k = 0.125 and reaches -0.3 at k = 1.
                float k = Phase(t, 1.2f, 0.6f);
                Place(_mag, Shift(to, new Vector2(-0.08f * k, 0.1f * k - 0.4f * k * k)), 0.16f, -k * 300f, 1f - k);
            }

            Place(_enemy, Shift(Enemy, new Vector2(hit ? 0.03f : 0f, 0f)), 0.26f, hit ? -12f : 0f);
            if (hit)
                Place(_spark, to, 0.14f, t * 500f);
            else
                Hide(_spark);
        }
    }
}
