/*
 * Animates a bullet that is fired upward, hangs above the enemy changing from yellow to rain blue,
 * and then drops onto the enemy. Staggered raindrops follow it, and the enemy flashes and squashes
 * on impact. The bullet passes through three time windows: rise until 0.65 s, hang until 0.85 s,
 * and drop until 1.03 s. The splash, the drops and the enemy's poke are all keyed to those
 * boundaries.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    public class RainBulletsArt : CardArtAnimation
    {
        private static readonly Vector2 Me = new Vector2(0.14f, 0.32f);
        private static readonly Vector2 Enemy = new Vector2(0.74f, 0.32f);
        private static readonly Color Yellow = new Color(1f, 0.85f, 0.25f);
        private static readonly Color Rain = new Color(0.45f, 0.75f, 1f);

        private const float Floor = 0.2f;
        private const float ShootAt = 0.2f, Flight = 0.45f, Hang = 0.2f, Drop = 0.18f;

        private const int Drops = 4;
        private Image _ground, _player, _enemy, _bullet, _splash;
        private Image[] _drops;
        protected override float Loop => 2.2f;

        protected override void Build()
        {
            _ground = Piece("ground");
            _drops = new Image[Drops];
            for (var i = 0; i < Drops; i++) _drops[i] = Piece("bullet", Rain);
            _player = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            _bullet = Piece("bullet", Yellow);
            _splash = Piece("spark", Rain);
        }

        protected override void Animate(float t)
        {
            // The ground the rain falls on.
            PlaceBox(_ground, new Vector2(0.5f, 0.1f),
                     new Vector2(Aspect * 1.1f, Floor), 0f);

            var muzzle = Shift(Me, new Vector2(0.1f, 0.08f));
            // The point overhead where the bullet hangs.
            var above = new Vector2(Enemy.x, 0.85f);
            var fall = Shift(Enemy, new Vector2(0f, 0.11f));

            // 0.65 equals ShootAt + Flight, so the rise reaches its end exactly at this time.
            // hangEnd is then 0.85 and splash is 1.03.
            var rise = 0.65f;                 // reaches the ceiling
            var hangEnd = rise + Hang;
            var splash = hangEnd + Drop;

            if (t < ShootAt || t >= splash)
            {
                Hide(_bullet);
            }
            else if (t < rise)
            {
                var up = Phase(t, ShootAt, Flight);
                // The bump sin(up·π)·0.12·(1 − up) lifts the path early in the climb and is zero
                // at both ends.
                var along = Vector2.Lerp(muzzle, above, up) +
                            Vector2.up * Mathf.Sin(up * Mathf.PI) * 0.12f * (1f - up);
                // Every branch sets the tint, because the hang and drop branches change it and it
                // would otherwise carry over into the next loop.
                Tint(_bullet, Yellow);
                Place(_bullet, along, 0.055f);
            }
            else if (t < hangEnd)
            {
                // It hangs overhead, trembling, as it turns into rain.
                var k = Phase(t, rise, Hang);
                Tint(_bullet, Color.Lerp(Yellow, Rain, k));
                Place(_bullet,
                    above + new Vector2(Mathf.Sin(t * 70f), Mathf.Cos(t * 90f)) * 0.006f,
                    0.055f);
            }
            else
            {
                var k = Phase(t, hangEnd, Drop);
                Tint(_bullet, Rain);
                // Squaring k makes the fall speed up.
                Place(_bullet, Vector2.Lerp(above, fall, k * k), 0.055f, 0f, 1f, 0.8f, 1.5f);
            }

            for (var i = 0; i < Drops; i++)
            {
                // Drops start 0.05 s after the hang ends, 0.07 s apart, and each lasts 0.216 s.
                // Drop 3 therefore runs from 1.11 to about 1.33 s.
                var d = Phase(t, hangEnd + 0.05f + i * 0.07f, 0.6f * 0.36f);
                if (d <= 0f || d >= 1f) { Hide(_drops[i]); continue; }
                // Hash(i) gives each drop a fixed horizontal offset around Enemy.x.
                var sx = Enemy.x + (Hash(i) - 0.5f) * 0.16f;
                Place(_drops[i], new Vector2(sx, Mathf.Lerp(above.y + 0.05f, Floor + 0.02f, d)),
                      0.03f, 0f, 0.7f, 0.7f, 1.6f);
            }

            var hit = Phase(t, splash, 0.5f * 0.6f);
            var poke = 0f;
            if (hit > 0f && hit < 1f)
            {
                // poke starts at 1 on the splash and falls to 0 over 0.3 s. It drives the white
                // flash and the squash of the enemy.
                poke = 1f - hit;
                Place(_splash, fall, 0.16f * Spring(hit), 0f, 1f - hit);
            }
            else Hide(_splash);

            Place(_player, Me, 0.22f,
                  t > ShootAt && t < ShootAt + 0.1f ? -6f : 0f);
            Tint(_enemy, Color.Lerp(EnemyColor, Color.white, 0.6f * poke));
            // At the moment of impact the two trailing arguments are 1.15 and 0.8, and both return
            // to 1 as poke falls.
            Place(_enemy, Enemy, 0.22f, 0f, 1f, 1f + 0.15f * poke, 1f - 0.2f * poke);
        }
    }
}
