/*
 * Animates the Roll the Dice card over a 4.2-second loop split into two 2.1-second throws. The
 * first throw, while t < 2.1, settles on six with sparkles, and the second settles on one with a
 * fading shake. Each throw spends 1.2 s tumbling in from the left while flipping faces, then rests
 * with a decaying bounce. Six face images share one spot, and ShowFace keeps exactly one of them
 * visible at a time.
 */
using LanroRex.Cards;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Roll the Dice: a die tumbles through its faces and lands on a six with sparkles,
    /// then is thrown again and lands on a one with a shake.
    /// </summary>
    public class RollTheDiceArt : CardArtAnimation
    {
        private const float Throw = 1.2f;

        private const float Show = 0.9f;

        private static readonly Vector2 Rest = new Vector2(0.62f, 0.37f);

        private const float DieSize = 0.3f;

        private const float Floor = 0.22f;

        private Image[] _faces;

        private Image[] _sparkles;

        protected override float Loop => 2.1f * 2f;


        protected override void Build()
        {
            _faces = new Image[6];
            for (int i = 0; i < 6; i++)
            {
                _faces[i] = Piece("die_" + (i + 1));
            }

            _sparkles = new Image[3];
            for (int i = 0; i < _sparkles.Length; i++)
            {
                _sparkles[i] = Piece("twinkle", new Color(1f, 0.85f, 0.3f));
            }
        }


        /// <summary>
        /// face is 1-based; every other face image is hidden, so only one die shows.
        /// </summary>
        private void ShowFace(int face, Vector2 pos, float size, float angle)
        {
            for (int i = 0; i < 6; i++)
            {
                if (i == face - 1)
                {
                    Place(_faces[i], pos, size, angle);
                }
                else
                {
                    Hide(_faces[i]);
                }
            }
        }


        protected override void Animate(float t)
        {
            bool mine = t < 2.1f;
            // Time within the current throw; t = 2.5 gives local 0.4 in the second throw.
            float local = t % 2.1f;
            int final = mine ? 6 : 1;

            if (local < Throw)
            {
                float frac = local / Throw;
                float x = Mathf.Lerp(-0.1f, Rest.x, EaseOut(frac));
                // |sin(3π frac)| makes three hops, each lower as (1 - frac) shrinks the 0.35 peak
                // to zero at landing.
                float arc = Mathf.Abs(Mathf.Sin(frac * Mathf.PI * 3f)) * (1f - frac) * 0.35f;
                // Face flips slow from 18 to 6 per second, and the second throw is offset by three
                // faces. At local 0.5 in the first throw the rate is 13, floor(6.5) = 6, and 6 % 6
                // = 0 shows face 1.
                int shape = (Mathf.FloorToInt(local * Mathf.Lerp(18f, 6f, frac)) + (mine ? 0 : 3)) % 6;
                // The spin starts at 900 degrees and falls off quadratically to 0 at rest.
                ShowFace(shape + 1, new Vector2(x, Rest.y + arc), DieSize, (1f - frac) * (1f - frac) * 900f);

                foreach (Image s in _sparkles)
                {
                    Hide(s);
                }

                return;
            }

            // settled, with a small win reaction off the last beat
            float idle = local - Throw;
            // Overshoots by up to 20% and oscillates down as e^(-8 idle) decays.
            float bounce = 1f + 0.2f * Mathf.Exp(-8f * idle) * Mathf.Sin(18f * idle);
            ShowFace(final, Rest, DieSize * bounce, 0f);

            for (int i = 0; i < _sparkles.Length; i++)
            {
                // The sparkles start 0.12 s apart and each lives 0.5 s.
                float p = Phase(idle, i * 0.12f, 0.5f);
                if (!mine || p <= 0f || p >= 1f)
                {
                    Hide(_sparkles[i]);
                    continue;
                }

                // The directions are 60, 110 and 160 degrees, fanning up and left of the die. Each
                // sparkle drifts from 0.2 to 0.3 away while its size swells and shrinks along half
                // a sine.
                Vector2 dir = Quaternion.Euler(0f, 0f, 60f + i * 50f) * Vector3.right;
                Place(_sparkles[i], Shift(Rest, dir * (0.2f + 0.1f * p)), 0.12f * Mathf.Sin(p * Mathf.PI), p * 180f);
            }

            if (!mine && idle < 0.3f)
            {
                // The losing roll shakes for 0.3 s after landing, fading from 0.035 to 0.
                Shake(0.035f * (1f - idle / 0.3f));
            }
        }
    }
}
