/*
 * A player dashes forward with flickering speed lines and fires a hot bullet partway through the
 * run. The whole scene then fades out from 2.4 to 2.8 s before the loop restarts.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art;

public class MomentumArt : CardArtAnimation
{
    private static readonly Color Hot = new(1f, 0.6f, 0.15f);

    private const int Lines = 4;
    private const float Y = 0.35f;
    private const float PlayerSize = 0.22f;
    private const float Run = 1.4f;
    private const float ShootAt = 0.8f;
    private const float Fade = 2.4f;

    private Image _player;
    private Image _bullet;
    private Image[] _lines;

    protected override float Loop => Fade + 0.4f;

    protected override void Build()
    {
        _lines = new Image[Lines];
        for (int i = 0; i < Lines; i++) _lines[i] = Piece("square", Color.white);
        _player = Piece("player", PlayerColor);
        _bullet = Piece("bullet", Hot);
    }

    protected override void Animate(float t)
    {
        float alpha = 1 - Phase(t, Fade, Loop - Fade);
        float run = Phase(t, 0, Run);
        float x = Mathf.Lerp(0.12f, 0.45f, EaseOut(run));
        // The player leans by -10 while running and straightens after 1.4 s.
        float jump = t < Run ? -10 : 0;
        Place(_player, new Vector2(x, Y), PlayerSize, jump, alpha);

        for (int i = 0; i < Lines; i++)
        {
            if (t > Run) { Hide(_lines[i]); continue; }
            // (i − 1.5) × 0.05 spreads the four lines evenly around Y at −0.075, −0.025, 0.025 and
            // 0.075; odd lines sit 0.03 further back.
            float dy = Y + (i - Lines / 2f + 0.5f) * 0.05f;
            float len = 0.12f;
            float flap = 0.4f + 0.4f * Mathf.Sin(t * 30 + i * 2);
            PlaceBox(_lines[i], new Vector2(x - 0.12f - 0.03f * (i % 2), dy),
                new Vector2(len, 0.008f), 0, flap * alpha);
        }

        float shoot = Phase(t, ShootAt, 0.6f);
        // The bullet shows only from 0.8 s until it reaches x = 1.05 at 1.4 s.
        if (t < ShootAt || shoot >= 1) Hide(_bullet);
        else
        {
            float bx = Mathf.Lerp(0.3f, 1.05f, shoot);
            Place(_bullet, new Vector2(bx, Y), 0.08f, 0, alpha, 3);
        }
    }
}
