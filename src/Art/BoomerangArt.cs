using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// BOOMERANG: the throw flies out, stuns the enemy as it passes,
    /// slows at the far end, stuns the enemy again on the way back, and
    /// lands at the thrower, who bounces as it is caught.
    /// </summary>
    public class BoomerangArt : CardArtAnimation
    {
        private static readonly Vector2 Me = new Vector2(0.17f, 0.36f);
        private static readonly Vector2 Far = new Vector2(0.90f, 0.66f);
        /// <summary>
        /// Halfway along the path, where Along returns 0.5.
        /// </summary>
        private static Vector2 EnemyAt => Vector2.Lerp(Me, Far, 0.5f);   // halfway along the path

        private const float Throw = 0.20f;
        private const float Steady = 0.50f;       // the steady flight out
        private const float Brake = 0.30f;        // slowing at the far end
        private const float Back = 0.55f;         // the flight home

        private const float Size = 0.20f;

        protected override float Loop => 2.2f;

        private Image _me, _enemy, _boomerang, _spark;
        private readonly Image[] _trail = new Image[3];

        protected override void Build()
        {
            _me = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            for (int i = 0; i < _trail.Length; i++) _trail[i] = Piece("boomerang");
            _boomerang = Piece("boomerang");
            _spark = Piece("spark", new Color(1f, 0.9f, 0.5f));
        }

        // position along the path - 0..1 out, steady, the brake, then the way back
        private static float Along(float t, out bool back)
        {
            back = false;
            float s = t - Throw;
            // Returns -1 before the throw and after the catch. Callers hide pieces on a negative
            // result.
            if (s < 0f || s > Steady + Brake + Back) return -1f;
            // Covers 0 to 0.85 linearly, then eases out to 1 over Brake. On the way back, 1 - b *
            // b speeds up toward home.
            if (s < Steady) return 0.85f * s / Steady;

            if (s < Steady + Brake)
            {
                float r = (s - Steady) / Brake;
                return 0.85f + 0.15f * (1f - (1f - r) * (1f - r));
            }

            back = true;
            float b = (s - Steady - Brake) / Back;
            return 1f - b * b;
        }

        protected override void Animate(float t)
        {
            float s = Along(t, out bool back);

            // the stun lands as the boomerang passes the enemy, out and back
            float stunStart = Throw + Steady * 0.5f / 0.85f;
            float hit = Phase(t, stunStart, 0.15f);
            // On the way back 1 - b * b = 0.5 at b = √0.5, which is about 0.39s into the return,
            // near t = 1.39s.
            float melt = Phase(t, Throw + Steady + Brake + Back * Mathf.Sqrt(0.5f), 0.20f);
            // Jumps to 1 at the start of each window and fades over 0.15s out and 0.2s back. It is
            // 0 between windows.
            float stunned = Mathf.Max(hit > 0f && hit < 1f ? 1f - hit : 0f,
                melt > 0f && melt < 1f ? 1f - melt : 0f);

            // The catch comes at 1.55s. Over the next 0.2s the thrower squashes and returns.
            const float RecoilAt = Throw + Steady + Brake + Back;   // the catch
            float slam = Phase(t, RecoilAt, 0.20f);
            float bump = slam > 0f && slam < 1f ? Mathf.Sin(slam * Mathf.PI) : 0f;

            Place(_me, Me, Size, 0f, 1f, 1f + 0.10f * bump, 1f - 0.10f * bump);

            Vector2 eat = EnemyAt + (stunned > 0f
                ? new Vector2(0.015f * stunned * (back ? -1f : 1f), 0f) : Vector2.zero);
            Tint(_enemy, Color.Lerp(EnemyColor, Color.white, stunned * 0.8f));
            Place(_enemy, eat, Size);

            if (s < 0f)
            {
                Hide(_boomerang);
                foreach (var tr in _trail) Hide(tr);
            }
            else
            {
                Place(_boomerang, Vector2.Lerp(Me, Far, s), 0.13f, -t * 1100f);
                for (int i = 0; i < _trail.Length; i++)
                {
                    // Each trail copy samples the path and spin 0.035s further back.
                    float ts = Along(t - (i + 1) * 0.035f, out bool tb);
                    if (ts < 0f) { Hide(_trail[i]); continue; }
                    Place(_trail[i], Vector2.Lerp(Me, Far, ts), 0.13f, -(t - (i + 1) * 0.035f) * 1100f,
                        0.3f * (1f - i / 3f));
                }
            }

            // the hit sparks on the enemy, on the way out and on the way back
            if (stunned > 0f)
                Place(_spark, EnemyAt, (back ? 0.14f : 0.10f) * (0.6f + 0.4f * stunned), t * 600f, stunned);
            else Hide(_spark);
        }
    }
}
