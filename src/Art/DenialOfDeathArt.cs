/*
 * Plays a looping scene in which the foe on the right shoots the player. When the bullet lands at
 * Died, the player is replaced by a flickering red ghost, and a skull rises from the spot. Over
 * Rage seconds the ghost drifts toward the foe. At Blast a burst and ring go off beside the foe,
 * which is knocked back and then settles. Build creates the images once. Animate places every
 * image from t and the Build fields alone, so no frame depends on the one before. Shot, Died and
 * Blast follow one another and gate every phase.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    public class DenialOfDeathArt : CardArtAnimation
    {
        /// <summary>
        /// Times in seconds: the bullet leaves at Shot, flies for Travel, and the ghost's approach
        /// lasts Rage.
        /// </summary>
        private const float Shot = 0.1f;
        private const float Travel = 0.3f;
        private const float Rage = 1.8f;

        /// <summary>
        /// Start is where the player stands; Enemy is the foe's position.
        /// </summary>
        private static readonly Vector2 Start = new Vector2(0.2f, 0.42f);
        private static readonly Vector2 Enemy = new Vector2(0.8f, 0.42f);
        private static readonly Color Red = new Color(1f, 0.12f, 0.08f);

        private Image _enemy;
        private Image _player;
        private Image _ghost;
        private Image _glow;
        private Image _bullet;
        private Image _skull;
        private Image _boom;
        private Image _ring;

        // The storm begins the moment the bullet lands.
        private static float Died => Shot + Travel;
        /// <summary>
        /// Died = 0.1 + 0.3 = 0.4 s, and Blast = 0.4 + 1.8 = 2.2 s.
        /// </summary>
        private static float Blast => Died + Rage;

        /// <summary>
        /// 2.2 + 1.1 = 3.3 s, which leaves room after Blast for the burst and the recoil.
        /// </summary>
        protected override float Loop => Blast + 1.1f;

        protected override void Build()
        {
            _enemy = Piece("player", EnemyColor);
            _glow = Piece("disc", Red);
            _player = Piece("player", PlayerColor);
            _ghost = Piece("ghost");
            _bullet = Piece("bullet", EnemyColor);
            _skull = Piece("skull");
            _ring = Piece("ring", Red);
            _boom = Piece("boom", new Color(1f, 0.55f, 0.15f));
        }

        protected override void Animate(float t)
        {
            // flight is 0 at Shot and 1 at Died, and the bullet shows only in between. It goes
            // from just left of the foe back to Start, so at t = 0.25, flight is 0.5 and the
            // bullet is halfway.
            float flight = (t - Shot) / Travel;
            if (flight >= 0f && flight < 1f)
                Place(_bullet,
                    Vector2.Lerp(Enemy + new Vector2(-0.08f, 0f), Start, flight),
                    0.04f, 180f, 1f, 1.6f);
            else Hide(_bullet);

            // a is clamped, so at stays at Start before Died and stays at the stop point 0.2 left
            // of the foe after Blast.
            float a = Mathf.Clamp01((t - Died) / Rage);
            float ease = EaseInOut(a);
            Vector2 at = Vector2.Lerp(Start, Enemy + new Vector2(-0.2f, 0f), ease);

            // A bob of up to 0.025, used only during the approach.
            float rock = t > Died && t < Blast ? 0.025f * Mathf.Abs(Mathf.Sin(t * 14f)) : 0f;
            at += new Vector2(0f, rock);

            // flare holds at 1 until a = 0.7, then rises to 1.35 at a = 1; for example, a = 0.85
            // gives 1.175.
            float flare = 1f + 0.35f * Mathf.Clamp01((a - 0.7f) / 0.3f);

            if (t < Died) {
                Place(_player, at, 0.2f);
                Hide(_ghost);
                Hide(_glow);
            }
            else if (t < Blast) {
                Hide(_player);

                // The squeeze goes faster and tighter as it winds up.
                float speed = Mathf.Lerp(3f, 16f, a * a);
                // on flips every half cycle, at speed cycles per second counted from Died. At a =
                // 0.5, speed is Lerp(3, 16, 0.25) = 6.25.
                bool on = ((t - Died) * speed) % 1f < 0.5f;

                // Takes the rock bob back out and puts a slower sine sway in its place for the
                // ghost.
                UnityEngine.Vector2 spot = at - new Vector2(0f, rock)
                                           + new Vector2(0f, 0.02f * Mathf.Sin(t * 9f));

                // It kicks and shudders against it as the squeezing closes in.
                spot += new Vector2(Mathf.Sin(t * 73f), Mathf.Cos(t * 61f)) * 0.008f * a * a;

                // The glow pulses between alpha 0.6 and 0.08 in step with the ghost's tint.
                Place(_glow, spot, 0.3f * flare, 0f, on ? 0.6f : 0.08f);
                Place(_ghost, spot, 0.24f * flare, 6f * Mathf.Sin(t * 5f));
                Tint(_ghost, on ? new Color(1f, 0.25f, 0.2f) : new Color(1f, 0.75f, 0.72f));
            }
            else {
                Hide(_player);
                Hide(_ghost);
                Hide(_glow);
            }

            // Nothing of it but the skull.
            float death = Phase(t, Died, 0.6f);
            // Over the 0.6 s after Died, the skull rises 0.05 above at, springs in, and fades with
            // the square of death.
            if (death > 0f && death < 1f)
                Place(_skull, at + new Vector2(0f, 0.2f + 0.05f * death),
                    0.12f * Spring(death * 2f), 0f, 1f - death * death);
            else Hide(_skull);

            float pop = Phase(t, Blast, 0.45f);
            // The blast sits where the ghost stops, 0.2 left of the foe.
            Vector2 blastAt = Enemy + new Vector2(-0.2f, 0f);
            if (pop > 0f && pop < 1f) {
                Place(_boom, blastAt, 0.55f * EaseOut(pop), pop * 40f, 1f - pop);
                Place(_ring, blastAt, 0.75f * Mathf.Sqrt(pop), 0f, 1f - pop);
                Shake(0.035f * (1f - pop));
            }
            else { Hide(_boom); Hide(_ring); }

            // recoil pushes the foe up to 0.12 right and lifts it in an arc. settle starts falling
            // from 1 at Blast + 0.6 over 0.4 s, scaling both the offset and the tilt down before
            // the 3.3 s loop ends.
            float recoil = Phase(t, Blast, 0.4f);
            float settle = 1f - EaseInOut(Phase(t, Blast + 0.6f, 0.4f));
            Vector2 back = new Vector2(0.12f * EaseOut(recoil),
                0.1f * Mathf.Sin(recoil * Mathf.PI)) * settle;
            Place(_enemy, Enemy + back, 0.2f, -30f * Mathf.Sin(recoil * Mathf.PI) * settle);
        }
    }
}
