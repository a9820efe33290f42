/*
 * Four enemy bullets fly in from the right at different heights, one every 0.55 s. Each stops at
 * the player's front edge, and the player jiggles on every hit. Loop is 0.55 × 4 = 2.2 s.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art;

public class MeatBagArt : CardArtAnimation
{
    private static readonly Vector2 Body = new(0.4f, 0.4f);
    private static readonly float[] Heights = { 0.12f, -0.08f, 0.2f, 0f };

    private const float BodySize = 0.62f;
    private const float Every = 0.55f;
    private const float Flight = 0.35f;

    private Image _player;
    private Image[] _bullets;

    protected override float Loop => Every * Heights.Length;

    protected override void Build()
    {
        _player = Piece("player", PlayerColor);
        _bullets = new Image[Heights.Length];
        for (int i = 0; i < _bullets.Length; i++)
            _bullets[i] = Piece("bullet", EnemyColor);
    }

    protected override void Animate(float t)
    {
        // p is the time since the latest bullet arrived; before arrival it is negative and flinch
        // is 0. After arrival, flinch follows the damped wobble exp(-7p)·sin(30p), which moves the
        // last two arguments in opposite directions by 8% of it.
        float p = t % Every - Flight;
        float flinch = p < 0 ? 0 : Mathf.Exp(-7 * p) * Mathf.Sin(p * 30);
        Place(_player, Body, BodySize, 0, 1, 1 - 0.08f * flinch, 1 + 0.08f * flinch);

        float x = Body.x + 0.2604f / Aspect;
        for (int i = 0; i < _bullets.Length; i++)
        {
            float age = t - i * Every;
            if (age < 0 || age > Flight) { Hide(_bullets[i]); continue; }
            float f = age / Flight;
            float left = Mathf.Lerp(1.08f, x, f);
            Place(_bullets[i], new Vector2(left, Body.y + Heights[i]), 0.08f, 180);
        }
    }
}
