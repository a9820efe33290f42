/*
 * Loops a player dashing side to side and hopping, leaving a trail of spinning candies where it
 * has just been. PlayerAt repeats every Loop, so Animate can sample it at past times, even before
 * zero, to place each candy.
 */
using UnityEngine;

namespace LanroRex.Art
{
    public class SugarRushArt : CardArtAnimation
    {
        private const float PlayerSize = 0.2f;
        private const float Floor = 0.25f;
        private const int Candies = 6;

        protected override float Loop => 2.4f;

        private UnityEngine.UI.Image _player;
        private UnityEngine.UI.Image[] _candies;

        protected override void Build()
        {
            _candies = new UnityEngine.UI.Image[Candies];
            for (int i = 0; i < Candies; i++)
                _candies[i] = Piece("candy");
            _player = Piece("player", PlayerColor);
        }

        private Vector2 PlayerAt(float t)
        {
            // Each loop holds one side-to-side sweep of 0.36 either way and eight hops of up to
            // 0.18, since the absolute sine repeats every π.
            float cycle = t / Loop * 2f * Mathf.PI;
            float x = 0.5f + 0.36f * Mathf.Sin(cycle);
            float bounce = Mathf.Abs(Mathf.Sin(t / Loop * 8f * Mathf.PI)) * 0.18f;
            return new Vector2(x, Floor + bounce);
        }

        protected override void Animate(float t)
        {
            Vector2 p = PlayerAt(t);
            // lean is the sweep's cosine, so the tilt and stretch follow horizontal speed.
            float lean = Mathf.Cos(t / Loop * 2f * Mathf.PI);
            Place(_player, p, PlayerSize, -lean * 15f, 1f, 1f + Mathf.Abs(lean) * 0.25f, 1f - Mathf.Abs(lean) * 0.1f);

            for (int i = 0; i < Candies; i++)
            {
                // The % applies to (t / Loop) * Candies, so ages are spaced 0.15 apart between 0
                // and 0.9 and slide together. Each candy's alpha reaches 0 at age 0.9, and at each
                // wrap candy i + 1 takes over the age candy i just reached.
                float age = (i + (t / Loop) * Candies % 1f) / Candies * 0.9f;
                Vector2 was = PlayerAt(t - age) + new Vector2(0f, -0.02f + age * 0.1f);
                Place(_candies[i], was, 0.07f, age * 400f + i * 60f, 1f - age / 0.9f);
            }
        }
    }
}
