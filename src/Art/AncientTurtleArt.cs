/*
 * Loops a turtle guard. Three bullets arrive Every seconds apart; each flies in over Travel, then
 * glances up off the shell with a spark. Meanwhile four hearts drift upward on their own cycle.
 * Animate sets every image from t alone, and the strongest current glance nudges the body back
 * slightly.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>You hide under a shell that deflects incoming bullets while hearts rise off it.</summary>
    public class AncientTurtleArt : CardArtAnimation
    {
        protected override float Loop => 2.4f;

        private static readonly Vector2 Turtle = new Vector2(0.40f, 0.32f);
        private static readonly Color Green = new Color(0.4f, 0.95f, 0.45f);
        private const int Bullets = 3;
        private const int Hearts = 4;
        private const float PlayerSize = 0.28f;
        private const float Every = 0.6f;
        private const float Travel = 0.35f;

        private Image _player, _shell;
        private readonly Image[] _bullets = new Image[Bullets];
        private readonly Image[] _sparks = new Image[Bullets];
        private readonly Image[] _hearts = new Image[Hearts];

        protected override void Build()
        {
            _player = Piece("player", PlayerColor);
            _shell = Piece("shell");
            for (int i = 0; i < Hearts; i++) _hearts[i] = Piece("heart", Green);
            for (int i = 0; i < Bullets; i++)
            {
                _bullets[i] = Piece("bullet", new Color(0.3f, 0.6f, 1f));
                _sparks[i] = Piece("spark", Color.white);
            }
        }

        protected override void Animate(float t)
        {
            float hit = 0f;
            for (int i = 0; i < Bullets; i++)
            {
                // Bullets leave at 0.2, 0.8 and 1.4 s on lanes 0.05 apart, so the last glance ends
                // at 2.0 s, before the 2.4 s loop restarts.
                float start = 0.2f + i * Every;
                float flying = Phase(t, start, Travel);
                float glancing = Phase(t, start + Travel, 0.25f);
                float y = Turtle.y + 0.04f + 0.05f * (i - 1);
                if (flying > 0f && flying < 1f)
                    Place(_bullets[i], new Vector2(Mathf.Lerp(1.05f, Turtle.x + 0.13f, flying), y), 0.06f, 0f, 1f, 1.5f, 1f);
                else if (glancing > 0f && glancing < 1f)
                    Place(_bullets[i], new Vector2(Turtle.x + 0.13f + 0.15f * glancing, y + 0.12f * glancing), 0.05f, 200f * glancing, 1f - glancing, 1f, 1f);
                else Hide(_bullets[i]);
                if (glancing > 0f && glancing < 1f)
                {
                    Place(_sparks[i], new Vector2(Turtle.x + 0.13f, y), 0.08f * (1f + glancing), glancing * 90f, 1f - glancing, 1f, 1f);
                    // hit keeps the freshest glance across all bullets, so overlapping impacts
                    // give one recoil of at most 0.006.
                    hit = Mathf.Max(hit, 1f - glancing);
                }
                else Hide(_sparks[i]);
            }
            Place(_player, Turtle - new Vector2(0.006f * hit, 0f), PlayerSize, 0f, 1f, 1f, 1f);
            // The shell sits above the body's centre by PlayerSize × 0.32.
            Place(_shell, Turtle + new Vector2(0f, PlayerSize * 0.4f * 0.8f), PlayerSize * 0.95f, 0f, 1f, 1f, 1f);

            // hearts keep rising off the shell
            for (int i = 0; i < Hearts; i++)
            {
                // Each heart repeats every 1.4 s, offset by a quarter cycle so the four are evenly
                // staggered.
                float u = (t / 1.4f + i / (float)Hearts) % 1f;
                Vector2 p = new Vector2(Turtle.x + (Hash(i) - 0.5f) * 0.18f + 0.02f * Mathf.Sin(u * 9f + i),
                                        Turtle.y + 0.18f + 0.25f * u * 1.4f);
                // Size and alpha follow sin(u·π), so a heart is invisible as it restarts at the
                // bottom.
                Place(_hearts[i], p, 0.06f * (0.6f + 0.4f * Mathf.Sin(u * Mathf.PI)), 0f, Mathf.Sin(u * Mathf.PI), 1f, 1f);
            }
        }
    }
}
