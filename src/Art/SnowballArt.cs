/*
 * Rolls a snowball across a ground strip, from off the left edge to past the right over Roll
 * seconds. The ball grows as it goes and fades before the loop ends. Three sparkles re-spawn
 * behind its path on a short cycle.
 */
namespace LanroRex.Art;

// Snowball: a ball rolls along the snow and grows as it goes, puffing snow up behind it.
public class SnowballArt : CardArtAnimation
{
    private static readonly UnityEngine.Color Snow = new(0.88f, 0.93f, 1f);
    private const float GroundSize = 0.26f;
    private static readonly UnityEngine.Vector2 Ground = new(0.50f, 0.10f);
    private UnityEngine.UI.Image _ground, _ball;
    private UnityEngine.UI.Image[] _sparkles;

    private const float Roll = 2.8f;
    private const float StartSize = 0.12f;
    private const float EndSize = 0.55f;
    /// <summary>
    /// This is the line the ball rests on: 0.10 + 0.13 - 0.26/9, about 0.201. Adding half the ball
    /// size to it keeps the ball's bottom on this line as the ball grows.
    /// </summary>
    private float GroundTop => Ground.y + GroundSize * 0.5f - GroundSize / 9f;

    protected override float Loop => 3.2f;

    protected override void Build()
    {
        _ground = Piece("ground", Snow);
        _sparkles = new[] { Piece("twinkle"), Piece("twinkle"), Piece("twinkle") };
        _ball = Piece("snowball");   // drawn last, so it rolls over
    }

    protected override void Animate(float t)
    {
        Place(_ground, Ground, GroundSize, 0f, 1f, 1f, 1f);

        var rollK = Phase(t, 0f, Roll);
        // Squaring rollK makes growth slow at first and fast near the end, from 0.12 to 0.55.
        var size = UnityEngine.Mathf.Lerp(StartSize, EndSize, rollK * rollK);
        var x = UnityEngine.Mathf.Lerp(-0.1f, 1.15f, rollK);
        var pos = new UnityEngine.Vector2(x, GroundTop + size / 2f);
        // The spin is the distance rolled, x+0.1 since x starts at -0.1, scaled by Aspect and
        // divided by the current radius, then converted to degrees, so the rotation roughly
        // follows the travel.
        var spin = -((x + 0.1f) * Aspect) / (size / 2f) * 57.29578f;
        // The ball fades over the 0.3 s after the roll ends, leaving 0.1 s of empty card before
        // the 3.2 s loop restarts.
        var fade = 1f - Phase(t, Roll, 0.3f);
        Place(_ball, pos, size, spin, fade, 1f, 1f);

        for (var i = 0; i < _sparkles.Length; i++)
        {
            // snow puffs up just behind the ball
            var t2 = t * 3f + i / 3f;
            var slot = UnityEngine.Mathf.FloorToInt(t2);
            var fresh = t2 - slot;
            // The x spot lies on the ball's path minus a fixed 0.08 and a Hash-based extra, so the
            // puffs appear behind the ball. Hash is seeded with the slot and index, so a slot
            // keeps the same spot across its frames.
            var sx = UnityEngine.Mathf.Lerp(-0.1f, 1.15f, Phase(slot / 3f, 0f, Roll)) - 0.08f - Hash(slot * 7 + i) * 0.1f;
            var sy = GroundTop + 0.03f + Hash(slot * 11 + i) * StartSize;
            Place(_sparkles[i], new UnityEngine.Vector2(sx, sy), 0.1f * UnityEngine.Mathf.Sin(fresh * UnityEngine.Mathf.PI), fresh * 90f, 1f, 1f, 1f);
        }
    }
}
