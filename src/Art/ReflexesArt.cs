/*
 * Plays a 1.93-long loop built from two timelines on Phase. The buff timeline starts at t = 0.375,
 * and the bullet timeline launches bullets from t = 0.15. The first 0.4 of the buff (linger) moves
 * the afterimages and the ring, while its full 0.96 (buffed) pulses the glow and the player's
 * alpha. The bullets cross on their own schedule, separate from the buff.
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
    /// Lightning Reflexes: afterimages trail off the player as a ring opens,
    /// a green glow pulses around them, and bullets streak past.
    /// </summary>
    public class ReflexesArt : CardArtAnimation
    {
        private const int Bullets = 4;
        private const int Ghosts = 3;
        private const float Every = 0.22f;
        private const float Travel = 0.3f;
        private const float Start = 0.15f;

        private readonly Image[] _ghosts = new Image[Ghosts];
        private readonly Image[] _bullets = new Image[Bullets];

        private static readonly Vector2 Me = new Vector2(0.5f, 0.35f);

        private Image _glow;
        private Image _player;
        private Image _ring;

        protected override float Loop { get { return 1.93f; } }

        protected override void Build()
        {
            _glow = Piece("orb", new Color(0.25f, 1f, 0.45f));
            for (int i = 0; i < Ghosts; i++)
                _ghosts[i] = Piece("player", new Color(0.25f, 1f, 0.45f));
            _player = Piece("player", PlayerColor);
            _ring = Piece("ring", new Color(0.75f, 1f, 0.8f));
            for (int i = 0; i < Bullets; i++) _bullets[i] = Piece("bullet", EnemyColor);
        }

        protected override void Animate(float t)
        {
            // The afterimages appear first, then the buff glow pulses for a while.
            const float stretch = 0.375f;
            // e reaches 1 at t = 0.375 + 0.96 = 1.335, so the glow and the pulse last from 0.375
            // to 1.335.
            float e = Phase(t, stretch, 0.4f * 2.4f);
            bool buffed = t >= stretch && e < 1f;
            float linger = Phase(t, stretch, 0.4f);

            for (int i = 0; i < Ghosts; i++)
            {
                if (linger > 0f && linger < 1f)
                {
                    float reach = (i + 1) / (float)Ghosts;
                    // reach is 1/3, 2/3 and 1, so each ghost trails farther up and to the left.
                    // Sqrt makes them fly out quickly and then slow down, and their alpha starts
                    // at 0.33, 0.27 and 0.2 and fades to 0 as linger reaches 1.
                    Place(_ghosts[i], Me + new Vector2(-0.12f * reach * Mathf.Sqrt(linger),
                            0.06f * reach * Mathf.Sqrt(linger)),
                        0.24f, 0f, 0.4f * (1f - reach * 0.5f) * (1f - linger));
                }
                else Hide(_ghosts[i]);
            }

            // The ring that opens with them.
            if (linger > 0f && linger < 1f)
                Place(_ring, Me, 0.24f * (1f + linger), 0f, 0.6f * (1f - linger));
            else Hide(_ring);

            // While buffed, the player's alpha swings between 0.2 and 1.0 and the glow's between
            // 0.05 and 0.25, both at the same rate; at other times the player is fully opaque.
            float pulse = buffed ? 0.6f + 0.4f * Mathf.Sin(t * 60f) : 1f;
            if (buffed) Place(_glow, Me, 0.4f * 0.9f, 0f, Start + 0.1f * Mathf.Sin(t * 60f));
            else Hide(_glow);

            Place(_player, Me, 0.24f, 0f, pulse);

            for (int i = 0; i < Bullets; i++)
            {
                // Bullets launch at 0.15, 0.37, 0.59 and 0.81 and each takes 0.3 to cross, so the
                // last one is gone by 1.11; their heights step by 0.01, from 0.01 below Me.y to
                // 0.02 above it.
                float u = Phase(t, Start + i * Every, Travel);
                if (u > 0f && u < 1f)
                {
                    // They cross the stage from right to left.
                    float x = Mathf.Lerp(1.05f, -0.05f, u);
                    Place(_bullets[i], new Vector2(x, Me.y + 0.01f * (i - 1)), 0.06f, 180f, 1f, 1.5f, 1f);
                }
                else Hide(_bullets[i]);
            }
        }
    }
}
