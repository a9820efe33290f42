using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art {
    // Play: the player walks in, the shell drops over it, an enemy bullet glances off, then the player walks on.
    public class TortoiseShellArt : CardArtAnimation {
        private Image _player, _shell, _bullet, _spark;
        protected override float Loop { get { return 2.2f; } }
        private static readonly float GroundY = 0.26f;

        protected override void Build() {
            _player = Piece("player", PlayerColor);
            _shell = Piece("shell");
            _bullet = Piece("bullet", EnemyColor);
            _spark = Piece("spark");
        }

        /// <summary>
        /// Times in seconds in the 2.2 s loop: the walk ends at 0.5, the shell is down from 0.5 to
        /// 0.7, the hit lands at 1, and the lift starts at 1.7. Drop is also reused as the spark's
        /// length and as the bullet's fall term.
        /// </summary>
        private const float Walk = 0.5f, Drop = 0.2f, HitAt = 1f, Lift = 1.7f;

        protected override void Animate(float t) {
            // Walk in, stand still while the shell is down, then walk on.
            float x = t < Walk ? Mathf.Lerp(0.30f, 0.45f, t / Walk)
                    : t < Lift ? 0.45f : Mathf.Lerp(0.45f, 0.6f, Phase(t, Lift, Loop - Lift));
            float bob = t < Walk || t > Lift ? Mathf.Abs(Mathf.Sin(t * 14f)) * 0.015f : 0f;
            Vector2 me = new Vector2(x, GroundY + bob);
            Place(_player, me, 0.26f);
            // The shell drops down over the player, then lifts off and fades.
            float up = EaseOut(Phase(t, Walk, Drop)) * (1f - Phase(t, Lift - 0.15f, Drop));
            // The shell sits 0.03 above the ground when up is 1 and 0.28 above when up is 0. Up
            // also sets its fade, so it drops in and leaves visibly.
            Place(_shell, new Vector2(x, GroundY + 0.03f + 0.25f * (1f - up)), 0.26f, 0f, up);

            // The bullet flies in, hits the shell and glances off.
            Vector2 tail = new Vector2(x + 0.12f, GroundY + 0.1f);
            // The approach starts 0.3 s early so the bullet reaches the tail exactly at HitAt.
            float curve = Phase(t, HitAt - 0.3f, 0.3f);
            float gone = Phase(t, HitAt, 0.4f);
            if (curve > 0f && gone < 1f) {
                // After the hit, the height gains 0.35g - 0.2g², a short arc that ends 0.15 above
                // the tail at g = 1.
                Vector2 now = curve < 1f
                    ? Vector2.Lerp(new Vector2(1.05f, tail.y + 0.05f), tail, curve)
                    : tail + new Vector2(0.3f * gone, 0.35f * gone - Drop * gone * gone);
                Place(_bullet, now, 0.07f, curve < 1f ? 180f : 180f + gone * 500f, 1f - gone);
            } else Hide(_bullet);
            float flash = Phase(t, HitAt, Drop);
            if (flash > 0f && flash < 1f)
                Place(_spark, tail, 0.14f * Mathf.Sin(flash * Mathf.PI), flash * 90f);
            else Hide(_spark);
            // The shake runs only in the first 0.06 s after the hit.
            if (t > HitAt && t < HitAt + 0.06f) Shake(0.008f);
        }
    }
}
