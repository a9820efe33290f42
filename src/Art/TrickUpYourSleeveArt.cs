/*
 * Runs a 2.2-second card animation from the loop time t. From BlockAt a shield pops and fades
 * around the player, the magazine above it turns from jittering grey to a spinning gold twirl, and
 * a twinkle marks the change. After ShootAt the player tilts back briefly, a single gold bullet
 * leaves its side and the magazine fades.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art {
    // Play: a shield flashes up, the empty magazine turns gold with a twirl and fades; then the player fires.
    public class TrickUpYourSleeveArt : CardArtAnimation {
        private Image _player, _shield, _mag, _bullet, _twinkle;
        protected override float Loop { get { return 2.2f; } }
        private static readonly Vector2 Me = new Vector2(0.30f, 0.42f);
        private static readonly Color Gold = new Color(1f, 0.82f, 0.30f), Empty = new Color(0.55f, 0.55f, 0.6f);

        protected override void Build() {
            _player = Piece("player", PlayerColor);
            _shield = Piece("shield");
            _mag = Piece("magazine", Empty);
            _bullet = Piece("bullet", Gold);
            _twinkle = Piece("twinkle", Gold);
        }

        private const float BlockAt = 0.5f, ShootAt = 1.1f;

        protected override void Animate(float t) {
            Place(_player, Me, 0.34f, t > ShootAt && t < 1.2f ? -6f : 0f);

            // Shield flash; the empty magazine refills gold with a twirl, then fades as the shot goes.
            float flash = Phase(t, BlockAt, 0.10f);
            float held = Phase(t, BlockAt + 0.2f, 0.3f);
            // The shield fades in over 0.5–0.6 and out over 0.7–1.0. Its alpha is the product of
            // both phases, so it is hidden before the flash starts and once the hold ends.
            if (flash > 0f && held < 1f)
                Place(_shield, Me, 0.6f * (0.6f + 0.4f * Spring(flash)), 0f, flash * (1f - held));
            else Hide(_shield);
            Vector2 chest = Shift(Me, new Vector2(0f, 0.30f));
            float skid = Phase(t, BlockAt, 0.35f);
            // The three branches split the magazine's life at BlockAt and at the end of the
            // 0.35-second twirl (t = 0.85). The last branch keeps it gold and fades it out over
            // 1.4–1.7.
            if (t < BlockAt) {
                Tint(_mag, Empty);
                Place(_mag, chest + new Vector2(Mathf.Sin(t * 40f) * 0.004f, 0f), 0.14f, 0f, 0.8f);
            }
            else if (skid < 1f) {
                Tint(_mag, Gold);
                Place(_mag, chest + Vector2.up * (0.08f * Mathf.Sin(skid * Mathf.PI)), 0.14f * (1f + 0.3f * Mathf.Sin(skid * Mathf.PI)), 360f * skid);
            }
            else {
                Tint(_mag, Gold);
                Place(_mag, chest, 0.14f, 0f, 1f - Phase(t, ShootAt + 0.3f, 0.3f));
            }
            float twinkle = Phase(t, BlockAt, 0.3f);
            if (twinkle > 0f && twinkle < 1f)
                Place(_twinkle, chest, 0.30f * Mathf.Sin(twinkle * Mathf.PI), twinkle * 120f);
            else Hide(_twinkle);
            float fire = Phase(t, ShootAt, 0.4f);
            if (fire > 0f && fire < 1f)
                Place(_bullet, Vector2.Lerp(Shift(Me, new Vector2(0.16f, 0.04f)), new Vector2(ShootAt, Me.y + 0.04f), fire), 0.06f);
            else Hide(_bullet);
        }
    }
}
