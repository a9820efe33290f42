using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    // One shot, and a second one from the far side that never arrives: the heal
    // pops, the pulse swells and fades, and the player is safe again.
    public class LastStandArt : CardArtAnimation
    {
        private static readonly Vector2 Body = new Vector2(0.45f, 0.32f);
        private static readonly Color Gold = new Color(1f, 0.82f, 0.3f);
        private static readonly Color Hurt = new Color(1f, 0.25f, 0.2f);
        private const float Hit = 0.45f;
        private const float Second = 1.3f;

        private Image _player;
        private Image _ring;
        private Image _bullet;
        private Image _bullet2;
        private Image _heart;

        protected override float Loop => 2.4f;

        protected override void Build()
        {
            _ring = Piece("orb", Gold);
            _player = Piece("player", PlayerColor);
            _heart = Piece("heart");
            _bullet = Piece("bullet", EnemyColor);
            _bullet2 = Piece("bullet", EnemyColor);
        }

        protected override void Animate(float t)
        {
            // the first shot comes in from the right: that's the lethal hit
            var from = Shift(Body, new Vector2(0.7f, 0.05f));
            var to = Shift(Body, new Vector2(0.12f, 0.02f));
            // The first bullet travels for t from 0 to Hit. 180 degrees points it left, toward the
            // body.
            if (t < Hit) Place(_bullet, Vector2.Lerp(from, to, t / Hit), 0.1f, 180f);
            else Hide(_bullet);

            // He flinches: a kick back, red, then it settles.
            var hurt = Phase(t, Hit, 0.15f) * (1f - Phase(t, Hit + 0.35f, 0.3f));
            Tint(_player, Color.Lerp(PlayerColor, Hurt, hurt));
            // At full hurt, x stretches to 1.1 and y squashes to 0.8.
            Place(_player, Body, 0.34f, -20f * hurt, 1f, 1f + 0.1f * hurt, 1f - 0.2f * hurt);
            if (t > Hit && t < Hit + 0.08f) Shake(0.015f);

            // The heal: a heart rising out of the wound, then the pulse of light.
            var risen = Phase(t, Hit + 0.1f, 0.3f) * (1f - Phase(t, Loop - 0.4f, 0.3f));
            Place(_heart, Shift(Body, new Vector2(0f, 0.30f)),
                0.1f * Spring(Phase(t, Hit + 0.1f, 0.4f)), 0f, risen);

            var ripple = Phase(t, Hit + 0.2f, 0.25f) * (1f - Phase(t, Loop - 0.4f, 0.3f));
            Place(_ring, Body, 0.55f * (1f + 0.06f * Mathf.Sin(t * 18f))
                * EaseOut(Phase(t, Hit + 0.2f, 0.25f)), 0f, 0.8f * ripple);

            // And the one that doesn't land: a late shot comes in from the right
            // and glances off, spinning away.
            var fire = Phase(t, Second, 0.35f);
            var gone = Phase(t, Second + 0.35f, 0.4f);
            // The window is 1.3 to 2.05 s. For the first 0.35 s the bullet comes in from the same
            // point as the first shot. Then it deflects outward.
            if (fire > 0f && gone < 1f)
            {
                var start = Shift(Body, new Vector2(0.3f, 0.05f));
                var beyond = Shift(Body, new Vector2(0.75f, 0.45f));
                var pos = gone > 0f ? Vector2.Lerp(start, beyond, EaseOut(gone))
                    : Vector2.Lerp(from, start, fire);
                // Once deflected, the bullet spins faster, 150 + 400 * gone degrees, while it
                // fades.
                Place(_bullet2, pos, 0.1f, gone > 0f ? 150f + gone * 400f : 180f, 1f - gone);
            }
            else Hide(_bullet2);
        }
    }
}
