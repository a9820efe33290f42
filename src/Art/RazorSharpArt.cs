/*
 * Plays a 2-long loop. A bullet crosses from t = 0.15 to 0.65, aimed at a point beyond the enemy
 * so that it flies past. At 0.46, while the bullet is still mid-flight, a slash grows on the enemy
 * and stays until it fades over the final 0.3, and four blood drops then fall from the wound one
 * after another.
 */
using UnityEngine;
using UnityEngine.UI;
using Vector2 = UnityEngine.Vector2;
using Image = UnityEngine.UI.Image;
using Mathf = UnityEngine.Mathf;
using Color = UnityEngine.Color;

namespace LanroRex.Art
{
    /// <summary>
    /// Razor Sharp: a bullet flies past the enemy, a crimson slash opens on it
    /// and blood drops fall from the wound.
    /// </summary>
    public class RazorSharpArt : CardArtAnimation
    {
        private static readonly Color Blood = new Color(0.8f, 0.05f, 0.1f);
        private static readonly Vector2 Me = new Vector2(0.2f, 0.3f);
        private static readonly Vector2 Enemy = new Vector2(0.72f, 0.3f);
        private const float Flight = 0.5f;

        private Image _me, _enemy, _bullet, _slash;
        private readonly Image[] _drops = new Image[4];

        protected override float Loop { get { return 2f; } }

        protected override void Build()
        {
            _me = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            _slash = Piece("slash", Blood);
            for (int i = 0; i < _drops.Length; i++) _drops[i] = Piece("disc", Blood);
            _bullet = Piece("bullet", Color.white);
        }

        protected override void Animate(float t)
        {
            Place(_me, Me, 0.24f);
            Place(_enemy, Enemy, 0.24f);

            float contact = Phase(t, 0.15f, Flight);
            if (contact > 0f && contact < 1f)
            {
                Vector2 from = Shift(Me, new Vector2(0.1f, 0.06f));
                Vector2 to = Shift(Enemy, new Vector2(0.4f, 0.17f));
                Place(_bullet, Vector2.Lerp(from, to, contact), 0.06f);
            }
            else Hide(_bullet);

            float biteAt = 0.46f;
            // The slash grows over 0.12 and reaches full size at 0.58; because only bite > 0 is
            // checked, it stays shown for the rest of the loop, and hold does the fading.
            float bite = Phase(t, biteAt, 0.12f);
            // The slash fades out at the end of the loop.
            float hold = 1f - Phase(t, Loop - 0.3f, 0.3f);
            if (bite > 0f)
                Place(_slash, Shift(Enemy, new Vector2(0f, 0.1f)), 0.12f * bite, -15f, hold);
            else Hide(_slash);

            // Blood drops falling from the wound.
            for (int i = 0; i < _drops.Length; i++)
            {
                // Drops start at 0.56, 0.71, 0.86 and 1.01 and each lasts 0.6; the 0.25·b² term
                // makes them speed up as they fall while they fade out, and they are spaced 0.04
                // apart across the wound.
                float b = Phase(t, biteAt + 0.1f + i * 0.15f, 0.6f);
                if (b > 0f && b < 1f)
                    Place(_drops[i], Shift(Enemy, new Vector2(-0.06f + i * 0.04f, 0.08f - 0.25f * b * b)),
                        0.025f, 0f, 1f - b);
                else Hide(_drops[i]);
            }
        }
    }
}
