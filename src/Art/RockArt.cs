/*
 * Animates the Rock card over a 3-second loop. Five projectiles leave the player 0.28 s apart: the
 * first four are tinted bullets and the last is a larger spinning rock, and each crosses to the
 * enemy in 0.3 s. Build creates every image once, and Animate recomputes all placement, tint and
 * visibility from the loop time t alone, so nothing carries over between frames. Each bullet's
 * arrival makes the enemy flinch. The rock's landing starts a one-second squash, a wobble and a
 * ring of orbiting stars.
 */
using LanroRex.Cards;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Rock: four bullets fly at the enemy and the rock lands last, leaving the enemy
    /// seeing stars.
    /// </summary>
    public class RockArt : CardArtAnimation
    {
        /// <summary>
        /// The count includes the rock, which is always the last index; the others are bullets.
        /// </summary>
        private const int Shots = 5;

        private const int Stars = 3;

        private const float Interval = 0.28f;

        private const float Flight = 0.3f;

        private static readonly Color Gold = new Color(1f, 0.85f, 0.2f);

        private static readonly Vector2 Me = new Vector2(0.16f, 0.32f);

        private static readonly Vector2 Enemy = new Vector2(0.78f, 0.32f);

        /// <summary>
        /// Sets how long the player keeps its recoil tilt, which lasts until 0.15 + 1.0 + 0.4 =
        /// 1.55 s.
        /// </summary>
        private const float StunTime = 1.0f;

        /// <summary>
        /// Serves both as the ground box height and as the fade duration of the stars.
        /// </summary>
        private const float Floor = 0.2f;

        private Image _ground;

        private Image _player;

        private Image _enemy;

        private Image _impact;

        private Image[] _bullets;

        private Image[] _stars;

        protected override float Loop => 3.0f;


        protected override void Build()
        {
            _ground = Piece("ground");
            _bullets = new Image[Shots];
            for (int i = 0; i < Shots; i++)
            {
                // Only the rock gets no tint; the cast to Color? gives both branches of the
                // conditional a common type.
                _bullets[i] = Piece(i == Shots - 1 ? "rock" : "bullet", i < Shots - 1 ? PlayerColor : (Color?)null);
            }

            _player = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            _impact = Piece("twinkle", Gold);
            _stars = new Image[Stars];
            for (int i = 0; i < Stars; i++)
            {
                _stars[i] = Piece("twinkle", Gold);
            }
        }


        protected override void Animate(float t)
        {
            PlaceBox(_ground, new Vector2(0.5f, 0.1f), new Vector2(Aspect * 1.1f, Floor), 0f);
            Vector2 from = Shift(Me, new Vector2(0.12f, 0.02f));
            Vector2 to = Shift(Enemy, new Vector2(-0.09f, 0.02f));
            float hitten = 0f;

            for (int i = 0; i < Shots; i++)
            {
                // Bullet i launches at 0.15 + i * 0.28, so bullet 0 flies from 0.15 to 0.45 s and
                // the rock from 1.27 to 1.57 s.
                float p = Phase(t, 0.15f + i * Interval, Flight);
                if (p <= 0f || p >= 1f)
                {
                    Hide(_bullets[i]);
                }
                else
                {
                    bool rock = i == Shots - 1;
                    // The rock is drawn over twice as large and turns -720 degrees, two full
                    // spins, during its flight.
                    Place(_bullets[i], Vector2.Lerp(from, to, p), rock ? 0.11f : 0.05f, rock ? -720f * p : 0f);
                }

                // the enemy flinches a beat after each bullet connects
                if (i < Shots - 1)
                {
                    // Time since this bullet arrived; for bullet 0 that is t - 0.45.
                    float since = t - (0.15f + i * Interval + Flight);
                    if (since >= 0f && since < 0.12f)
                    {
                        // Falls linearly from 1 at arrival to 0 after 0.12 s; arrivals are 0.28 s
                        // apart, so at most one bullet sets it per frame.
                        hitten = 1f - since / 0.12f;
                    }
                }
            }

            Place(_player, Me, 0.22f, t > 0.15f && t < 0.15f + StunTime + 0.4f ? -4f : 0f);

            // 0.15 + 4 * 0.28 + 0.3 = 1.57 s, the moment the rock arrives.
            float landedAt = 0.15f + (Shots - 1) * Interval + Flight;
            float land = Phase(t, landedAt, 1.0f);
            bool banged = land > 0f && land < 1f;
            // Starts at 0.75 on impact and relaxes toward 1 with an exponential decay.
            float squash = banged ? 1f - 0.25f * Mathf.Exp(-10f * (t - landedAt)) : 1f;

            // The blend toward white is 0.7 in the first 0.1 s after the rock lands, otherwise
            // half the flinch strength.
            Tint(_enemy, Color.Lerp(EnemyColor, Color.white, Mathf.Max(0.5f * hitten, banged && t - landedAt < 0.1f ? 0.7f : 0f)));
            // A flinch pushes the enemy right by up to 0.015. After the rock lands it wobbles by 8
            // degrees times a sine that fades with land. The last two arguments are 2 - squash and
            // squash, which are 1.25 and 0.75 at impact.
            Place(_enemy, Shift(Enemy, new Vector2(0.015f * hitten, 0f)), 0.22f, banged ? 8f * Mathf.Sin(t * 14f) * (1f - land) : 0f, 1f, 2f - squash, squash);

            float crash = Phase(t, landedAt, 0.35f);
            if (crash > 0f && crash < 1f)
            {
                // The impact burst sits at the rock's end point, springs in size, turns 90 degrees
                // and fades over 0.35 s, while the shake fades out with it.
                Place(_impact, to, 0.3f * Spring(crash), 90f * crash, 1f - crash);
                Shake(0.03f * (1f - crash));
            }
            else
            {
                Hide(_impact);
            }

            for (int i = 0; i < Stars; i++)
            {
                if (!banged)
                {
                    Hide(_stars[i]);
                    continue;
                }

                // Offsetting each star by 2π/3 spaces the three evenly around a flat ellipse 0.17
                // above the enemy, circling at 6 radians per second.
                float a = t * 6f + i * Mathf.PI * 2f / 3f;
                Place(_stars[i], Shift(Enemy, new Vector2(Mathf.Cos(a) * 0.08f, 0.17f + Mathf.Sin(a) * 0.025f)), 0.06f, 0f, 1f - Phase(land, 0.8f, Floor));
            }
        }
    }
}
