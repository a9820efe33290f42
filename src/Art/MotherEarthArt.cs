/*
 * The player pulls a boulder up out of a crack, holds it overhead, then hurls it in an arc onto
 * the enemy. On impact, a ring and smoke burst out and the enemy flinches. The boulder's path is
 * one if-chain over time: hidden, rising, hovering, thrown, hidden again, with boundaries built
 * from PullAt, Pull, Hold and Flight. The loop leaves 0.5 s after the hit reaction ends.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art;

public class MotherEarthArt : CardArtAnimation
{
    private static readonly Vector2 Me = new(0.18f, 0.32f);
    private static readonly Vector2 Enemy = new(0.8f, 0.32f);
    private static readonly Color Dirt = new(0.5f, 0.36f, 0.22f);

    private const float Floor = 0.2f;
    private const float PullAt = 0.2f;
    private const float Pull = 0.9f;
    private const float Hold = 0.35f;
    private const float Flight = 0.5f;
    private const float BoulderSize = 0.2f;
    private const float PlayerSize = 0.22f;

    private Image _ground;
    private Image _crack;
    private Image _player;
    private Image _enemy;
    private Image _boulder;
    private Image _ring;
    private Image _smoke;

    protected override float Loop => 2.9f;

    protected override void Build()
    {
        _ground = Piece("ground");
        _crack = Piece("crack", Dirt);
        _player = Piece("player", PlayerColor);
        _enemy = Piece("player", EnemyColor);
        _boulder = Piece("boulder");
        _ring = Piece("ring", Dirt);
        _smoke = Piece("smoke");
    }

    protected override void Animate(float t)
    {
        PlaceBox(_ground, new Vector2(0.5f, 0.1f), new Vector2(Aspect * 1.1f, 0.2f), 0, 1f);

        var under = new Vector2(Me.x, Floor + 0.01f);
        var aboveMe = Shift(Me, new Vector2(0, BoulderSize + 0.01f));
        var ontoEnemy = Shift(Enemy, new Vector2(-0.02f, 0.02f));

        // With these constants, the throw starts at 0.2 + 0.9 + 0.35 = 1.45 s and the boulder
        // lands at 1.95 s.
        float throwAt = PullAt + Pull + Hold;
        float landAt = throwAt + Flight;

        float f = Phase(t, PullAt, Pull);

        // The crack stays fully opaque until the throw, then fades over 0.3 s, so it is visible
        // from 0.2 to 1.75 s.
        float crackGone = t >= PullAt && t < throwAt + 0.3f ? 1 - Phase(t, throwAt, 0.3f) : 0;
        if (t >= PullAt && t < throwAt + 0.3f)
            Place(_crack, under, 0.12f * Mathf.Lerp(0.5f, 1f, f), 0, crackGone, 2f, 0.6f);
        else Hide(_crack);

        if (t < PullAt || t >= landAt)
        {
            Hide(_boulder);
        }
        else if (t < PullAt + Pull)
        {
            float rise = EaseInOut(f);
            // The sideways jitter and rotation wobble both scale with (1 − f), dying out as the
            // boulder reaches full height.
            var pos = Vector2.Lerp(under, aboveMe, rise) +
                      new Vector2(Mathf.Sin(t * 60) * 0.008f, 0) * (1 - f);
            Place(_boulder, pos, BoulderSize * Mathf.Lerp(0.5f, 1f, f),
                Mathf.Sin(t * 50) * 6 * (1 - f));
            Shake(0.006f * (1 - f));
        }
        else if (t < throwAt)
        {
            Place(_boulder, aboveMe + Vector2.up * Mathf.Sin(t * 8) * 0.01f, BoulderSize);
        }
        else
        {
            float thrown = Phase(t, throwAt, Flight);
            // The added sine lifts the middle of the throw 0.22 above the straight line, while the
            // boulder turns one full rotation.
            var pos = Vector2.Lerp(aboveMe, ontoEnemy, thrown) +
                      Vector2.up * Mathf.Sin(thrown * Mathf.PI) * 0.22f;
            Place(_boulder, pos, BoulderSize, -360 * thrown);
        }

        float hit = Phase(t, landAt, 0.45f);
        float flinch = 0;
        if (hit > 0 && hit < 1)
        {
            flinch = 1 - hit;
            // The square root makes the ring grow quickly at first and slow near its 0.6 maximum.
            Place(_ring, ontoEnemy, Mathf.Lerp(0.05f, 0.6f, Mathf.Sqrt(hit)), 0, 1 - hit);
            Place(_smoke, ontoEnemy, 0.3f * Mathf.Lerp(0.6f, 1.2f, hit), 0, 0.8f * (1 - hit));
            Shake(0.03f * (1 - hit));
        }
        else
        {
            Hide(_ring);
            Hide(_smoke);
        }

        bool gathering = t >= PullAt && t < throwAt;
        // The player tilts by -12 for 0.12 s after the throw and gets 0.94 as the last scale
        // argument while gathering.
        Place(_player, Me, PlayerSize,
            t >= throwAt && t < throwAt + 0.12f ? -12 : 0,
            1, 1, gathering ? 0.94f : 1f);

        Tint(_enemy, Color.Lerp(EnemyColor, Color.white, 0.6f * flinch));
        Place(_enemy, Shift(Enemy, new Vector2(0.06f * flinch, 0.03f * flinch)), PlayerSize,
            -20 * flinch);
    }
}
