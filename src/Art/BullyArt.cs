using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>Bully: steps in and fires at the smaller foe, who is blown away spinning
    /// and steps back on at the end of the loop.</summary>
    public class BullyArt : CardArtAnimation
    {
        private const float GroundY = 0.30f;
        private const float BigSize = 0.36f, SmallSize = 0.13f;
        private const float BigX = 0.24f, SmallX = 0.72f;
        private const float StepAt = 0.2f, StepTime = 0.4f;
        private const float ShootAt = 0.8f, Travel = 0.3f;
        private const float FlyTime = 0.7f;
        protected override float Loop => 2.4f;

        private Image _big, _small, _bullet, _boom;

        protected override void Build()
        {
            _small = Piece("player", EnemyColor);
            _big = Piece("player", PlayerColor);
            _bullet = Piece("bullet", new Color(1f, 0.55f, 0.2f));
            _boom = Piece("boom");
        }

        protected override void Animate(float t)
        {
            // The small one is hit when the bullet lands.
            const float flyAt = ShootAt + Travel;

            // Big steps in and back again, winding up before the shot.
            float step = EaseInOut(Phase(t, StepAt, StepTime)) * (1f - Phase(t, Loop - StepTime, StepTime));
            float wind = Mathf.Sin(Phase(t, ShootAt, 0.25f) * Mathf.PI) * 0.03f;
            // The big one's height sits half the small size plus 0.05 above GroundY.
            Place(_big, new Vector2(BigX + 0.06f * step - wind, GroundY + SmallSize / 2f + 0.05f), BigSize, 0f, 1f, 1f, 1f);

            // The little one flies off spinning when the bullet lands, then grows
            // back in where it started so the loop is seamless.
            float until = Phase(t, Loop - StepTime, StepTime);
            // The fly-off starts when the bullet lands at 1.1 s and runs 0.7 s.
            float fly = Phase(t, flyAt, FlyTime);
            if (until > 0f)
                Place(_small, new Vector2(SmallX, GroundY), SmallSize * until, 0f, until, 1f, 1f);
            else if (fly > 0f)
            {
                // A loop through the air off to the right, spinning.
                var arc = new Vector2(SmallX + 0.4f * fly, GroundY + Mathf.Sin(fly * Mathf.PI) * 0.18f);
                Place(_small, arc, SmallSize, -720f * fly, 1f - fly * 0.6f, 1f, 1f);
            }
            else Place(_small, new Vector2(SmallX, GroundY), SmallSize, 0f, 1f, 1f, 1f);

            // Bullet flies over to the small one.
            float fire = Phase(t, ShootAt, Travel);
            // The 0.3 s window equals Travel, so the bullet vanishes just as the hit begins at
            // flyAt.
            if (fire > 0f && fire < 1f)
            {
                float x = Mathf.Lerp(BigX + 0.14f, SmallX - 0.04f, fire);
                Place(_bullet, new Vector2(x, GroundY + 0.02f), 0.10f, 0f, 1f, 1.5f, 1f);
            }
            else Hide(_bullet);

            // The boom on impact.
            float bf = Phase(t, flyAt, StepTime);
            if (bf > 0f && bf < 1f)
            {
                Place(_boom, new Vector2(SmallX, GroundY), 0.35f * Spring(bf), bf * 30f, 1f - bf, 1f, 1f);
                // The shake runs only during the first 30% of the boom, easing to zero.
                if (bf < 0.3f) Shake(0.02f * (1f - bf / 0.3f));
            }
            else Hide(_boom);
        }
    }
}
