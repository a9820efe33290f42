using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art;

public class GamblersMagArt : CardArtAnimation
{
    private static readonly Color Gold = new Color(1f, 0.82f, 0.3f);
    private static readonly Color Red = new Color(1f, 0.35f, 0.3f);

    private const int MaxRounds = 12;
    private const int Normal = 4;
    private const float Bottom = 0.1f;
    private const float Width = 0.17f;
    private const float RoundStep = 0.06f;
    private const float Spin = 0.8f;
    private const float Hold = 0.6f;

    private Image _mag, _twinkle;
    private Image[] _rounds;

    protected override float Loop => (Spin + Hold) * 2;

    protected override void Build()
    {
        _mag = Piece("magazine");
        _rounds = new Image[MaxRounds];
        for (var i = 0; i < MaxRounds; i++) _rounds[i] = Piece("round");
        _twinkle = Piece("twinkle", Gold);
    }

    protected override void Animate(float t)
    {
        // one cast shows the old and the new round count, so you can see what it did
        var two = t >= Spin + Hold;
        var cycle = two ? t - Spin - Hold : t;
        // the first cycle settles on 1 round (red), the second on 12 (gold)
        var first = two ? MaxRounds : 1;

        // it shuffles through random counts while it spins, then clicks to the real one
        var spinning = cycle < Spin;
        // the seed changes 18 times a second and is offset by 50 in the second cycle so it
        // shuffles differently; for a hash in [0, 1) the count is 1 to 12
        var count = spinning ? 1 + (int)(Hash(Mathf.FloorToInt(cycle * 18) + (two ? 50 : 0)) * MaxRounds) : first;
        var glow = spinning ? 0f : Spring(Mathf.Clamp01((cycle - Spin) / 0.3f));

        var height = 0.12f + count * RoundStep;
        // after the spin the height springs from the normal 4-round size (0.36) to the result:
        // 0.18 for 1 round, 0.84 for 12
        if (!spinning) height = Mathf.Lerp(0.12f + Normal * RoundStep, height, glow);

        // white while it spins, then warm gold for a bigger magazine and red for a smaller one
        var colour = spinning ? Color.white : Color.Lerp(Color.white, two ? Gold : Red, 0.5f * glow);
        Tint(_mag, colour);

        // centring at Bottom + height / 2 keeps the magazine's base at 0.1 while it resizes
        PlaceBox(_mag, new Vector2(0.5f, Bottom + height / 2f), new Vector2(Width, height));

        for (var i = 0; i < MaxRounds; i++)
        {
            if (i >= count) { Hide(_rounds[i]); continue; }
            Place(_rounds[i], new Vector2(0.5f, 0.16f + i * RoundStep), 0.045f);
        }

        // it flares when the count has settled
        if (two && !spinning)
        {
            var k = Phase(cycle, Spin, Hold);
            Place(_twinkle, new Vector2(0.5f + 0.15f * Mathf.Sin(k * 9f), Bottom + height + 0.02f),
                0.14f * Mathf.Sin(k * Mathf.PI), k * 270f);
        }
        else Hide(_twinkle);

        // a short kick for the first 0.08 s after it settles, stronger for the big result
        if (!spinning && cycle - Spin < 0.08f) Shake(two ? 0.015f : 0.006f);
    }
}
