/*
 * Animates a card scene where a player lobs a grenade in an arc at a target, it bursts, and a
 * full-screen dark layer covers the scene before fading while the target staggers. Before Throw,
 * Animate shows only the flight and returns early; after it, every effect is timed from since = t
 * − Throw.
 */
using UnityEngine;
using UnityEngine.UI;
using LanroRex.Cards;

namespace LanroRex.Art;

public class FlashbangArt : CardArtAnimation
{
    private static readonly Vector2 Thrower = new Vector2(0.2f, 0.25f);
    private static readonly Vector2 Target = new Vector2(0.78f, 0.25f);
    private const float PlayerSize = 0.24f;
    private const float Throw = 0.9f;
    private const float Black = 1.3f;
    private const float Fade = 0.5f;

    private Image _thrower, _target, _grenade, _burst, _black;

    protected override float Loop => 3.4f;

    protected override void Build()
    {
        _thrower = Piece("player", PlayerColor);
        _target = Piece("player", EnemyColor);
        _grenade = Piece("flashbang");
        _burst = Piece("smoke", Color.white);
        _black = Piece("square", Whiteout.Soft);
    }

    protected override void Animate(float t)
    {
        Place(_thrower, Thrower, PlayerSize);
        // he staggers once the dark starts to lift
        Place(_target, Target, PlayerSize, t > Throw + Black ? Mathf.Sin((t - Throw - Black) * 9f) * 12f : 0f);

        if (t < Throw)
        {
            var k = t / Throw;
            // The added height 1.8·k·(1 − k) is zero at both ends and peaks at 0.45 when k = 0.5.
            var from = Thrower + new Vector2(0.06f, 0.08f);
            var to = Target + new Vector2(-0.1f, -0.06f);
            // a lazy throw arcs, so you can see it coming
            var pos = Vector2.Lerp(from, to, k) + new Vector2(0f, 1.8f * k * (1f - k));
            Place(_grenade, pos, 0.14f, -k * 600f);
            Hide(_burst);
            Hide(_black);
            return;
        }

        Hide(_grenade);
        var since = t - Throw;
        var pop = Phase(since, 0f, 0.3f);
        if (pop < 1f) Place(_burst, Target + new Vector2(-0.1f, 0f), Mathf.Lerp(0.2f, 1.1f, EaseOut(pop)), 0f, 1f - pop);
        else Hide(_burst);

        // Dark stays 0 for the first 0.12 s so the burst is seen first; it then holds and fades as
        // since passes Black over Fade, which is t = 2.2 to 2.7, the same 2.2 at which the target
        // starts to stagger.
        var dark = since < 0.12f ? 0f : 1f - Phase(since, Black, Fade);
        PlaceBox(_black, new Vector2(0.5f, 0.5f), new Vector2(Aspect * 1.1f, 1.1f), 0f, dark);
        // The shake starts at 0.03 and falls linearly to 0 over the first 0.2 s after the throw.
        if (since < 0.2f) Shake(0.03f * (1f - since / 0.2f));
    }
}
