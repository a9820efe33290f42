/*
 * Animates a glass-coloured player firing a large shot that knocks the enemy back, then taking a
 * small return shot that shatters him into spinning, falling shards. He fades back in over the
 * last BigTravel seconds of the 2.45 s loop. All timings are constants measured from Fire, Back
 * and Shatter.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art;

public class GlassCannonArt : CardArtAnimation
{
    private static readonly Vector2 Me = new Vector2(0.22f, 0.4f);
    private static readonly Vector2 Enemy = new Vector2(0.78f, 0.4f);
    private static readonly Color Glass = new Color(0.75f, 0.95f, 1f);

    private const int Shards = 7;
    private const float Fire = 0.2f;
    private const float BigTravel = 0.3f;
    private const float Back = 1.1f;
    private const float SmallTravel = 0.35f;
    private const float Shatter = 1.45f;

    private Image _player, _crack, _enemy, _big, _small, _flash;
    private readonly Image[] _shards = new Image[Shards];

    protected override float Loop => 2.45f;

    protected override void Build()
    {
        _enemy = Piece("player", EnemyColor);
        _player = Piece("player", Glass);
        _crack = Piece("crack", Color.white);
        _flash = Piece("spark", new Color(1f, 0.85f, 0.4f));
        _big = Piece("bullet", new Color(1f, 0.45f, 0.2f));
        _small = Piece("bullet", EnemyColor);
        for (var i = 0; i < Shards; i++) _shards[i] = Piece("shard", Glass);
    }

    protected override void Animate(float t)
    {
        // after the shot back it shatters
        var broken = Phase(t, Shatter, 0.05f) * (1f - Phase(t, Loop - BigTravel, BigTravel));
        // Recoil pushes the player 0.02 left for 0.15 s after firing.
        var recoil = t > Fire && t < Fire + 0.15f ? -0.02f : 0f;
        // broken rises from 0 to 1 during 1.45–1.5 and returns to 0 during 2.15–2.45, so the
        // player is invisible between those two spans.
        Place(_player, Me + new Vector2(recoil, 0f), 0.2f, 0f, 0.55f * (1f - broken));

        // The crack shows during 1.3–1.4, just before the return shot lands at Back + SmallTravel
        // = 1.45, exactly Shatter.
        var cracked = Phase(t, Shatter - 0.15f, 0.1f) * (1f - broken);
        if (cracked > 0f) Place(_crack, Me, 0.2f, 0f, cracked);
        else Hide(_crack);

        if (t > Fire && t < Fire + 0.08f) Place(_flash, Me + new Vector2(0.12f, 0.01f), 0.12f, t * 900f);
        else Hide(_flash);

        var fly = Phase(t, Fire, BigTravel);
        if (fly > 0f && fly < 1f) Place(_big, Vector2.Lerp(Me + new Vector2(0.1f, 0f), Enemy, fly), 0.09f, 0f, 1f, 1.8f);
        else Hide(_big);

        var hit = Phase(t, Fire + BigTravel, 0.25f);
        var back = Phase(t, Fire + BigTravel + 0.35f, 0.4f);
        // The big shot lands at 0.5; the enemy is knocked back over 0.25 s, and from 0.85 eases
        // back over 0.4 s.
        var pop = EaseOut(hit) * (1f - EaseInOut(back));
        if (hit > 0f && hit < 1f) Shake(0.015f * (1f - hit));
        Place(_enemy, Enemy + new Vector2(0.14f * pop, 0.04f * Mathf.Sin(hit * Mathf.PI)), 0.2f, -40f * pop);

        var returning = Phase(t, Back, SmallTravel);
        if (returning > 0f && returning < 1f) Place(_small, Vector2.Lerp(Enemy - new Vector2(0.08f, 0f), Me + new Vector2(0.05f, 0f), returning), 0.025f, 180f, 1f, 1.6f);
        else Hide(_small);

        var shatter = Phase(t, Shatter, 0.7f);
        for (var i = 0; i < Shards; i++)
        {
            if (shatter <= 0f || shatter >= 1f) { Hide(_shards[i]); continue; }
            // For Hash in 0..1, shard angles span −10° to 190°, an upward fan; the −0.15·shatter²
            // term pulls them down, and even and odd shards spin in opposite directions.
            var angle = (Hash(i) * 200f - 10f) * Mathf.Deg2Rad;
            var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (0.18f * EaseOut(shatter)) + new Vector2(0f, -0.15f * shatter * shatter);
            Place(_shards[i], Shift(Me, dir), 0.045f, 500f * shatter * (i % 2 == 0 ? 1f : -1f), 1f - shatter * shatter);
        }
    }
}
