/*
 * Plays a 2.2-long loop in which a bullet arcs from the player to a point above the enemy, hangs
 * there while its tint shifts from yellow to rain blue, then drops onto the enemy's head. The
 * phase boundaries are chained from the constants: flight from 0.2 to 0.65, hang until 0.85 and
 * drop until 1.03, after which the splash and four staggered drops play. The splash sets halo,
 * which is applied last to tint and squash the enemy. Because halo stays 0 outside the splash, the
 * enemy looks normal the rest of the time.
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
    /// Rain of Bullets: a bullet arcs up above the enemy, hangs there while it
    /// turns into rain, then drops onto the enemy and splashes, followed by a
    /// few falling drops.
    /// </summary>
    public class RainBulletsArt : CardArtAnimation
    {
        private static readonly Vector2 Me = new Vector2(0.14f, 0.32f);
        private static readonly Vector2 Enemy = new Vector2(0.74f, 0.32f);
        private static readonly Color Yellow = new Color(1f, 0.85f, 0.25f);
        private static readonly Color Rain = new Color(0.45f, 0.75f, 1f);

        private const float Floor = 0.2f;
        private const float ShootAt = 0.2f;
        private const float Flight = 0.45f;
        private const float Hang = 0.2f;
        private const float Drop = 0.18f;

        private const int Drops = 4;

        private Image _ground, _player, _enemy, _bullet, _splash;
        private Image[] _drops;

        protected override float Loop { get { return 2.2f; } }

        protected override void Build()
        {
            _ground = Piece("ground", null);
            _drops = new Image[Drops];
            for (int i = 0; i < Drops; i++) _drops[i] = Piece("bullet", Rain);
            _player = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            _bullet = Piece("bullet", Yellow);
            _splash = Piece("spark", Rain);
        }

        protected override void Animate(float t)
        {
            // Centring at Floor / 2 with a height of Floor makes the ground span from 0 up to
            // Floor; its width is 10 percent wider than Aspect.
            PlaceBox(_ground, new Vector2(0.5f, Floor * 0.5f), new Vector2(Aspect * 1.1f, Floor), 0f, 1f);

            Vector2 from = Shift(Me, new Vector2(0.1f, 0.08f));
            Vector2 above = new Vector2(Enemy.x, 0.85f);
            Vector2 topOfEnemy = Shift(Enemy, new Vector2(0f, 0.11f));

            // Flight, hang, drop.
            float hangUntil = ShootAt + Flight;
            float dropFrom = hangUntil + Hang;
            float splashAt = dropFrom + Drop;
            float halo = 0f;

            if (t < ShootAt || t >= splashAt) Hide(_bullet);
            else if (t < hangUntil)
            {
                float u = Phase(t, ShootAt, Flight);
                // The sine lift is multiplied by (1 - u), so the extra height is zero at both ends
                // and weighted toward the early part of the flight.
                Vector2 p = Vector2.Lerp(from, above, u) + Vector2.up * Mathf.Sin(u * Mathf.PI) * 0.12f * (1f - u);
                Tint(_bullet, Yellow);
                Place(_bullet, p, 0.055f);
            }
            else if (t < dropFrom)
            {
                float u = Phase(t, hangUntil, Hang);
                Tint(_bullet, Color.Lerp(Yellow, Rain, u));
                // While hanging, the bullet jitters by at most 0.006 around the point above the
                // enemy.
                Place(_bullet, above + new Vector2(Mathf.Sin(t * 70f), Mathf.Cos(t * 90f)) * 0.006f, 0.055f);
            }
            else
            {
                float u = Phase(t, dropFrom, Drop);
                Tint(_bullet, Rain);
                // Using u squared makes the fall speed up like gravity, and the bullet is drawn
                // stretched to 0.8 by 1.5 while it drops.
                Place(_bullet, Vector2.Lerp(above, topOfEnemy, u * u), 0.055f, 0f, 1f, 0.8f, 1.5f);
            }

            // A few rain drops fall after it, staggered.
            for (int i = 0; i < Drops; i++)
            {
                // Drops begin 0.05 after the splash and 0.07 apart, at 1.08, 1.15, 1.22 and 1.29;
                // each falls for 0.216 from 0.9 down to 0.22, just above the floor.
                float b = splashAt + 0.05f + i * 0.07f;
                float u = Phase(t, b, 0.36f * 0.6f);
                if (u <= 0f || u >= 1f) { Hide(_drops[i]); continue; }
                float x = Enemy.x + (Hash(i) - 0.5f) * 0.16f;
                Place(_drops[i], new Vector2(x, Mathf.Lerp(above.y + 0.05f, Floor + 0.02f, u)),
                    0.03f, 0f, 0.7f, 0.7f, 1.6f);
            }

            // The splash.
            float splash = Phase(t, splashAt, 0.3f);
            if (splash > 0f && splash < 1f)
            {
                halo = 1f - splash;
                Place(_splash, topOfEnemy, 0.16f * Spring(splash), 0f, 1f - splash, 1f, 1f);
            }
            else Hide(_splash);

            Place(_player, Me, 0.22f, t > 0.2f && t < 0.3f ? -6f : 0f);
            // The enemy flashes and squashes from the hit.
            Tint(_enemy, Color.Lerp(EnemyColor, Color.white, 0.6f * halo));
            // At full halo the enemy is 1.15 wide and 0.8 tall, and it eases back as the splash
            // fades over 0.3.
            Place(_enemy, Enemy, 0.22f, 0f, 1f, 1f + 0.15f * halo, 1f - 0.2f * halo);
        }
    }
}
