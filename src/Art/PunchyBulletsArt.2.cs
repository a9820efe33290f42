/*
 * Animates a glove shot that lands short of the target, bursts into a twinkle and sends the target
 * tumbling away in an arc before it springs back. Animate is split at Flight. Before 0.45 s it
 * draws only the glove flight and returns early. After that, k measures the time since landing,
 * and the impact, arc and shake are all timed from it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    public class PunchyBulletsArt : CardArtAnimation
    {
        private static readonly Vector2 Shooter = new Vector2(0.14f, 0.3f);
        private static readonly Vector2 Target = new Vector2(0.62f, 0.3f);

        private const float PlayerSize = 0.22f;
        private const float Flight = 0.45f;
        private const float Fly = 0.8f;

        private Image _shooter, _target, _glove, _impact;
        protected override float Loop => 2.2f;

        protected override void Build()
        {
            _shooter = Piece("player", PlayerColor);
            _target = Piece("player", EnemyColor);
            _glove = Piece("glove");
            _impact = Piece("twinkle", new Color(1f, 0.9f, 0.5f));
        }

        protected override void Animate(float t)
        {
            Place(_shooter, Shooter, PlayerSize);

            // The glove flies out to the target.
            var miss = new Vector2(Target.x - 0.1f, Target.y);
            if (t < Flight)
            {
                var f = t / Flight;
                // Squaring f makes the glove start slowly and speed up.
                Place(_glove, Vector2.Lerp(Shooter + new Vector2(0.08f, 0f), miss, f * f), 0.12f);
                Place(_target, Target, PlayerSize);
                Hide(_impact);
                // Returning here keeps the knockback code from running during the flight.
                return;
            }

            Hide(_glove);
            var k = t - Flight;
            var impact = Phase(k, 0f, 0.25f);
            if (impact < 1f)
            {
                // The twinkle shrinks from 0.35 to 0.1 over 0.25 s.
                Place(_impact, miss, 0.25f * (1f - impact) + 0.1f, impact * 90f, 1f - impact);
            }
            else Hide(_impact);

            // The target is knocked away in an arc… then pops back in.
            var now = Mathf.Clamp01(k / Fly);
            // Because the sine argument is scaled by Fly (0.8), the arc ends at 0.8π instead of π.
            // The target therefore finishes about 0.21 above Target.y, not back at its height.
            var arc = Target + new Vector2(0.55f * EaseOut(now),
                                           0.35f * Mathf.Sin(now * Mathf.PI * Fly));
            // The pop-back window runs from 1.85 to 2.15 s and regrows the target at Target.
            var lift = Phase(t, Loop - 0.35f, 0.3f);
            if (lift > 0f)
                Place(_target, Target, PlayerSize * Spring(lift));
            else
                Place(_target, arc, PlayerSize, -now * 540f, 1f - Phase(k, 0.7f, 0.1f));

            if (k < 0.12f) Shake(0.025f);
        }
    }
}
