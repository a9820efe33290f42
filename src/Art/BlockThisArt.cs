/*
 * Plays a looping 3 second scene in which two bullets from the player strike the enemy's shield
 * and glance away. A boulder then flies in, cracks and shatters the shield, and the enemy is
 * shoved back and recovers. Build creates all images once, and Animate sets each of them from the
 * loop time alone. Later events are timed from impact, which is BoulderAt plus BoulderTravel and
 * which splits the shield into a blocking state and a shattered state. Travel serves both as a
 * bullet's flight time and as the length of the screen shake.
 */
using LanroRex.Cards;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// BLOCK THIS: two bullets glance off the enemy's shield, then a
    /// boulder cracks it, shatters it and knocks the enemy back.
    /// </summary>
    public class BlockThisArt : CardArtAnimation
    {
        private static readonly Vector2 Me = new Vector2(0.18f, 0.42f);
        private static readonly Vector2 Enemy = new Vector2(0.78f, 0.42f);

        // the two bullets that glance off the shield
        private static readonly float[] Shots = { 0.10f, 0.55f };

        private const float BoulderAt = 1.10f;
        private const float Travel = 0.30f;

        // the boulder's flight to the shield
        private const float BoulderTravel = 0.55f;

        protected override float Loop => 3.0f;

        private Image _player, _enemy, _shield, _boulder, _crack;
        private readonly Image[] _bullets = new Image[2];

        protected override void Build()
        {
            _enemy = Piece("player", EnemyColor);
            _shield = Piece("ring", new Color(0.6f, 0.85f, 1f));
            _player = Piece("player", PlayerColor);
            for (int i = 0; i < _bullets.Length; i++) _bullets[i] = Piece("bullet", new Color(1f, 0.9f, 0.4f));
            _boulder = Piece("boulder");
            _crack = Piece("crack", new Color(0.6f, 0.85f, 1f));
        }

        protected override void Animate(float t)
        {
            Place(_player, Me, 0.20f);
            Vector2 muzzle = Me + new Vector2(0.08f, 0f);
            // Bullets stop at aim, 0.13 short of the enemy's centre, where they turn away. The
            // crack is drawn at the same spot.
            Vector2 aim = Enemy + new Vector2(-0.13f, 0f);

            for (int i = 0; i < Shots.Length; i++)
            {
                // k runs from 0 to 1 over a bullet's 0.3 second flight and then on to 1.6 for the
                // glance. The first bullet, fired at 0.10, reaches aim at t = 0.40 and vanishes at
                // 0.58.
                float k = (t - Shots[i]) / Travel;
                if (k < 0f || k > 1.6f) { Hide(_bullets[i]); continue; }

                if (k <= 1f) Place(_bullets[i], Vector2.Lerp(muzzle, aim, k), 0.04f, 0f, 1f, 1.6f);
                else
                {
                    // f maps the extra 0.6 of k onto 0 to 1. The glance carries the bullet up and
                    // back by (-0.12, 0.25), turns it 90 degrees and fades it out.
                    float f = (k - 1f) / 0.6f;
                    Place(_bullets[i], aim + new Vector2(-0.12f * f, 0.25f * f), 0.04f, 90f * f, 1f - f);
                }
            }

            // the boulder, in its turn
            float k2 = (t - BoulderAt) / BoulderTravel;
            // With these constants, impact falls at 1.65 seconds.
            float impact = BoulderAt + BoulderTravel;   // the boulder reaches the shield
            // pop measures the half second after impact and stays at 0 before it. It drives the
            // boulder's rebound, the shield's throw and the enemy's shove.
            float pop = Mathf.Clamp01((t - impact) / 0.5f);
            if (k2 >= 0f && k2 <= 1f)
                Place(_boulder, Vector2.Lerp(muzzle, Enemy, k2), 0.20f, -500f * k2);
            else if (t > impact && pop < 1f)
                Place(_boulder, Enemy + new Vector2(0.06f * pop, -0.04f * pop), 0.20f, -500f - 200f * pop, 1f - pop);
            else Hide(_boulder);

            // The shake starts at 0.030 and falls linearly to zero over the 0.3 seconds after
            // impact.
            if (t > impact && t < impact + Travel)
                Shake(0.030f * (1f - (t - impact) / Travel));

            // the enemy's shield
            bool blocking = t < impact;
            float beat = 1f + 0.05f * Mathf.Sin(t * 12f);
            if (blocking)
            {
                Place(_shield, Enemy, 0.32f * beat, 0f, 0.9f);
                // The crack fades in over the last 40 percent of the boulder's flight, from t =
                // 1.43 up to impact. Before BoulderAt, k2 is negative, so the crack stays hidden.
                if (k2 > 0.6f)
                    Place(_crack, aim + new Vector2(0.01f, 0f), 0.06f, 90f, (k2 - 0.6f) / 0.4f);
                else Hide(_crack);
            }
            else
            {
                // shattered: the shield thrown back, growing and fading
                float blow = Mathf.Clamp01((t - impact) / 0.2f);
                // The shield is pushed 0.25 to the right along an arc that peaks 0.12 high. At the
                // same time it grows to 1.5 times its size and fades out within 0.2 seconds.
                Place(_shield, Enemy + new Vector2(0.25f * EaseOut(pop), 0.12f * Mathf.Sin(pop * Mathf.PI)),
                    0.32f * (1f + blow * 0.5f), 0f, 0.9f * (1f - blow));
                Hide(_crack);
            }

            // the enemy takes the hit - flinch in the direction of the shove
            float flinch = 1f - EaseInOut(Mathf.Clamp01((t - impact - 0.8f) / 0.5f));
            // flinch holds at 1 until 0.8 seconds after impact, then eases to 0 by 1.3 seconds
            // after. The sideways push reaches its full 0.18 as pop ends and holds until flinch
            // releases it, while the lift and the tilt follow a sine that returns to zero.
            Vector2 shove = new Vector2(0.18f * EaseOut(pop) * flinch, 0.12f * Mathf.Sin(pop * Mathf.PI) * flinch);
            Place(_enemy, Enemy + (t > impact ? shove : Vector2.zero), 0.20f,
                t > impact ? -40f * Mathf.Sin(pop * Mathf.PI) * flinch : 0f);
        }
    }
}
