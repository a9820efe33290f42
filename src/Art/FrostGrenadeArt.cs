/*
 * Animates two frost-grenade throws in each 4.2 s loop. The first lands short, raises an iceberg
 * that later sinks, and the enemy steps back and up. The second lands beside the enemy, who turns
 * ice-coloured while glints circle him. Because since restarts at Second, the same flight and
 * burst code runs for both throws, with only the target spot changed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art;

public class FrostGrenadeArt : CardArtAnimation
{
    private static readonly Color Ice = new Color(0.65f, 0.9f, 1f);
    private static readonly Vector2 Me = new Vector2(0.15f, 0.25f);
    private static readonly Vector2 Land = new Vector2(0.55f, 0.13f);
    private const float Floor = 0.13f;
    private const float Throw = 0.55f;
    private const float Rise = 0.25f;
    private const float Second = 2.4f;

    private Image _ground, _berg, _me, _enemy, _grenade, _frozen, _shine, _burst;
    private readonly Image[] _glints = new Image[3];

    protected override float Loop => 4.2f;

    protected override void Build()
    {
        _ground = Piece("square", new Color(0.35f, 0.35f, 0.4f));
        _burst = Piece("orb", Ice);
        _berg = Piece("iceberg");
        _me = Piece("player", PlayerColor);
        _enemy = Piece("player", EnemyColor);
        _frozen = Piece("disc", Ice);
        _shine = Piece("disc", Color.white);
        for (var i = 0; i < _glints.Length; i++) _glints[i] = Piece("twinkle", Color.white);
        _grenade = Piece("frostgrenade");
    }

    protected override void Animate(float t)
    {
        PlaceBox(_ground, new Vector2(0.5f, 0.08f), new Vector2(2f, 0.1f), 0f, 1f);
        Place(_me, Me, 0.22f);

        // the second throw lands right at him
        var second = t >= Second;
        // since counts from 0 again at t = 2.4, so the second throw replays the first throw's
        // timings.
        var since = second ? t - Second : t;
        var onSpot = new Vector2(0.88f, 0.24f);
        // The second throw aims at (0.83, 0.24), right beside where the enemy stands.
        var spot = second ? Shift(onSpot, new Vector2(-0.05f, 0f)) : Land;

        var k = Phase(since, 0f, Throw);
        if (k < 1f)
        {
            // The arc adds 0.3·sin(k·π), peaking at 0.3 mid-flight, while the grenade turns
            // through −540°.
            var pos = Vector2.Lerp(Shift(Me, new Vector2(0.08f, 0.08f)), spot, k) + Vector2.up * Mathf.Sin(k * Mathf.PI) * 0.3f;
            Place(_grenade, pos, 0.1f, -k * 540f);
        }
        else Hide(_grenade);

        // the burst
        var pop = Phase(since, Throw, Rise);
        // The burst widens with √pop from 0.1 to 0.4 and fades from 0.8.
        if (pop > 0f && pop < 1f) Place(_burst, spot, 0.1f + 0.3f * Mathf.Sqrt(pop), 0f, 0.8f * (1f - pop));
        else Hide(_burst);

        // and the iceberg it leaves frozen to the floor
        var stay = second ? 0f : Mathf.Min(EaseOut(Phase(since, Throw, Rise)), 1f - Phase(since, 2.05f, 0.3f));
        // stay is the smaller of the rise and the sink, which runs from since 2.05 to 2.35, just
        // before the second throw. The berg's centre sits half its height above Floor, so its base
        // stays on the floor as it grows, and its width is fixed at 0.42 × 1.375.
        if (stay > 0.01f) PlaceBox(_berg, new Vector2(Land.x, Floor + 0.42f * stay / 2f), new Vector2(0.42f * 1.375f, 0.42f * stay), 0f, 1f);
        else Hide(_berg);

        // the first time he steps back and up; the second time he stays put and freezes
        var enemyAt = second
            ? onSpot
            : new Vector2(Mathf.Lerp(0.88f, 0.75f, Phase(since, 0.2f, 0.6f)) - 0.08f * Phase(since, 0.8f, 1.4f), 0.24f + 0.14f * Phase(since, 0.8f, 1.4f));
        // In the first throw the enemy moves from x 0.88 to 0.75 during 0.2–0.8, then to (0.67,
        // 0.38) during 0.8–2.2. At 2.4 he snaps back to onSpot.
        Place(_enemy, enemyAt, 0.22f);
        // Holding begins once the second grenade lands, at t = 2.4 + 0.55 = 2.95.
        var holding = second && since >= Throw;
        // sparkle fades the glints out over the last 0.3 s of the loop, so they are gone before it
        // wraps.
        var sparkle = 1f - Phase(t, Loop - 0.3f, 0.3f);
        Tint(_enemy, holding ? Ice : EnemyColor);

        Hide(_frozen);
        Hide(_shine);
        if (holding)
        {
            // a few glints circling him while he is frozen
            for (var i = 0; i < _glints.Length; i++)
            {
                // The glints orbit at radius 0.13, 2.1 rad apart, with size pulsing between 0.03
                // and 0.06.
                var angle = t * 2.5f + i * 2.1f;
                var phase = Mathf.Abs(Mathf.Sin(t * 5f + i * 1.7f));
                Place(_glints[i], Shift(enemyAt, new Vector2(Mathf.Cos(angle) * 0.13f, Mathf.Sin(angle) * 0.13f)), 0.06f * (0.5f + 0.5f * phase), angle * 40f, phase * sparkle);
            }
        }
        else foreach (var g in _glints) Hide(g);
    }
}
