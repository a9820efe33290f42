/*
 * Loops a jittering ray gun firing a stream of bullets, each leaving the muzzle in a spread around
 * the current aim. Bullets come from a fixed pool, and each frame maps every pool slot to one shot
 * by its number, so no per-bullet state is kept.
 */
using UnityEngine;

namespace LanroRex.Art
{
    public class SprayAndPrayArt : CardArtAnimation
    {
        private static readonly Vector2 Gun = new(0.2f, 0.42f);

        private const float GunSize = 0.3f;
        private const float Interval = 0.12f;
        private const float Flight = 0.7f;

        protected override float Loop => 2.4f;

        private UnityEngine.UI.Image _gun;
        private UnityEngine.UI.Image[] _bullets;

        protected override void Build()
        {
            // Pool size is ceil(0.7 / 0.12) + 1 = 7, enough for every shot still younger than
            // Flight.
            _bullets = new UnityEngine.UI.Image[Mathf.CeilToInt(Flight / Interval) + 1];
            for (int i = 0; i < _bullets.Length; i++)
                _bullets[i] = Piece("bullet", PlayerColor);
            _gun = Piece("raygun");
        }

        protected override void Animate(float t)
        {
            float aim = 12f * Mathf.Sin(t * 7f) + 4f * Mathf.Sin(t * 31f);
            Vector2 kick = new(0.012f * Mathf.Sin(t * 70f), 0.006f * Mathf.Sin(t * 53f));
            Place(_gun, Shift(Gun, kick), GunSize, aim);

            Vector2 muzzle = Shift(Gun, new Vector2(0.255f, 0.015f));
            int fired = Mathf.FloorToInt(t / Interval);
            for (int i = 0; i < _bullets.Length; i++)
            {
                // Slot i draws the shot fired i intervals ago. Shots not yet fired, or older than
                // Flight, are hidden.
                int shot = fired - i;
                float age = t - shot * Interval;
                if (shot < 0 || age > Flight)
                {
                    Hide(_bullets[i]);
                    continue;
                }
                // The shot's offset from the aim comes from Hash(shot), mapped onto -30 to 30
                // degrees by Mathf.Lerp, which clamps its factor.
                float angle = aim + Mathf.Lerp(-30f, 30f, Hash(shot));
                Vector2 dir = Rotate(Vector2.right, angle);
                // Bullets travel 1.4 units per second of age and fade out over their last 0.15 s.
                Place(_bullets[i], Shift(muzzle, dir * age * 1.4f), 0.07f, angle, 1f - Phase(age, Flight - 0.15f, 0.15f));
            }
        }
    }
}
