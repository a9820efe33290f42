/*
 * Loops one shotgun blast. Build makes the wall, the pellets, the smoke and the gun once, and
 * Animate sets them from t alone. The gun kicks at Fire while smoke puffs from the muzzle, and
 * nine pellets fan out in a cone. Each pellet crawls through the wall at a fraction of its speed
 * and then carries on.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    public class ActualShotgunArt : CardArtAnimation
    {
        protected override float Loop => 2.6f;

        private const float WallX = 0.62f;
        private const float WallWidth = 0.09f;
        private const int Pellets = 9;
        private const float Fire = 0.3f;
        private const float Slowed = 0.3f;

        private static readonly Vector2 Gun = new Vector2(0.2f, 0.45f);

        private Image _gun, _wall, _smoke;
        private Image[] _pellets;

        protected override void Build()
        {
            _wall = Piece("square", new Color(0.42f, 0.40f, 0.38f));
            _pellets = new Image[Pellets];
            for (int i = 0; i < Pellets; i++) _pellets[i] = Piece("bullet", PlayerColor);
            _smoke = Piece("smoke");
            _gun = Piece("shotgun");
        }

        protected override void Animate(float t)
        {
            PlaceBox(_wall, new Vector2(WallX, 0.5f), new Vector2(WallWidth, 0.85f), 0f, 1f);

            // kick
            float kick = Mathf.Sin(Phase(t, Fire, 0.25f) * Mathf.PI);
            float draw = Mathf.Sin(Phase(t, 1.3f, 0.4f) * Mathf.PI);
            Place(_gun, Shift(Gun, new Vector2(-0.06f * kick - 0.02f * draw, 0f)), 0.17f, 12f * kick, 1f, 1f, 1f);
            Vector2 muzzle = Shift(Gun, new Vector2(0.34f, 0.03f));

            float pop = Phase(t, Fire, 0.5f);
            if (pop > 0f && pop < 1f)
                Place(_smoke, Shift(muzzle, new Vector2(0.05f * pop, 0f)), 0.1f + 0.12f * pop, pop * 40f, 0.8f * (1f - pop), 1f, 1f);
            else Hide(_smoke);

            // pellets: a cone that slows down while passing through the wall
            float reach = (WallX - WallWidth / 2f - muzzle.x) * Aspect;
            float near = (WallX + WallWidth / 2f - muzzle.x) * Aspect;
            for (int i = 0; i < Pellets; i++)
            {
                float travel = t - Fire;
                if (travel < 0f || travel > 1.6f) { Hide(_pellets[i]); continue; }
                float angle = Mathf.Lerp(-16f, 16f, (i + 0.5f * Hash(i)) / Pellets);
                float speed = 1.6f * (0.9f + 0.2f * Hash(i + 50));
                float along = travel * speed;
                // hit is the time a pellet takes to reach the front face at full speed.
                float hit = reach / speed;
                if (travel > hit)
                {
                    // at the wall: slow right down as it goes in
                    float past = travel - hit;
                    // slow is how long the pellet takes to cross the wall at Slowed times its
                    // speed; at speed 1.6 it crawls at 0.48. Afterwards it resumes full speed, so
                    // along stays continuous with no jump.
                    float slow = (near - reach) / (speed * Slowed);
                    along = reach + Mathf.Min(past, slow) * speed * Slowed + Mathf.Max(0f, past - slow) * speed;
                }
                Vector2 offset = Rotate(Vector2.right, angle);
                // Each pellet fades from 1.35 s of travel and is gone just as the 1.6 s cut-off
                // hides it.
                Place(_pellets[i], Shift(muzzle, offset * along), 0.05f, angle, 1f - Phase(travel, 1.35f, 0.25f), 1f, 1f);
            }
        }
    }
}
