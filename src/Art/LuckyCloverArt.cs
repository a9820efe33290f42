/*
 * A bullet passes through the player, who fades almost out as it crosses. A clover then pops up
 * above the player, wobbles, rises and fades, on a 2-second loop.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art;

public class LuckyCloverArt : CardArtAnimation
{
    private static readonly Vector2 Body = new(0.5f, 0.3f);

    private const float Fly = 0.7f;

    private Image _player;
    private Image _bullet;
    private Image _clover;

    protected override float Loop => 2;

    protected override void Build()
    {
        _player = Piece("player", PlayerColor);
        _bullet = Piece("bullet", EnemyColor);
        _clover = Piece("clover");
    }

    protected override void Animate(float t)
    {
        float a = Phase(t, 0.1f, Fly);
        if (a > 0 && a < 1)
            Place(_bullet, new Vector2(Mathf.Lerp(1.05f, -0.05f, a), Body.y + 0.02f), 0.08f, 180);
        else Hide(_bullet);

        // beat is 1 when the bullet is halfway (a = 0.5) and 0 outside a = 0.3–0.7, which cuts
        // player opacity to 0.35 at the peak.
        float beat = Mathf.Clamp01(1 - Mathf.Abs(a - 0.5f) * 5);
        Place(_player, Body, 0.32f, 0, 1 - 0.65f * beat);

        float c = Phase(t, 0.45f, 0.9f);
        if (c > 0 && c < 1)
            Place(_clover, Shift(Body, new Vector2(0, 0.28f + 0.15f * c)),
                0.22f * Spring(Mathf.Min(1f, c * 3)), 10 * Mathf.Sin(c * 12), 1 - c * c);
        else Hide(_clover);
    }
}
