/*
 * Loops four shots at one enemy. The first three land, and each one fills a gold pip above the
 * player. The fourth then flies over the enemy's head and the pips turn grey. Everything comes
 * from which 0.55 s slot t falls in and from the time t0 inside that slot.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art;

public class OneMoreArt : CardArtAnimation
{
    private static readonly Vector2 Me = new Vector2(0.2f, 0.32f);
    private static readonly Vector2 Enemy = new Vector2(0.8f, 0.32f);
    private static readonly Color Gold = new Color(1f, 0.8f, 0.2f);
    private static readonly Color Grey = new Color(0.6f, 0.6f, 0.65f);
    private const int Shots = 4;
    private const float Gap = 0.55f;
    private const float Flight = 0.3f;

    private Image _me, _enemy, _bullet, _spark;
    private readonly Image[] _pips = new Image[Shots - 1];

    protected override float Loop => 3.0f;

    protected override void Build()
    {
        _me = Piece("player", PlayerColor);
        _enemy = Piece("player", EnemyColor);
        _bullet = Piece("bullet", Gold);
        _spark = Piece("spark", Gold);
        for (int i = 0; i < _pips.Length; i++) _pips[i] = Piece("disc", Gold);
    }

    protected override void Animate(float t)
    {
        Place(_me, Me, 0.24f);

        // For t = 1.2, n = 2 and t0 = 0.1. From t = 1.65 on, n stays at 3, so that slot holds the
        // fourth and last shot.
        int n = Mathf.Min(Shots - 1, Mathf.FloorToInt(t / Gap));
        float t0 = t - n * Gap;
        float fly = Phase(t0, 0f, Flight);
        bool taken = n == Shots - 1;
        // A hit lasts while t0 is between 0.3, when the bullet lands, and 0.42.
        bool hit = !taken && fly >= 1f && t0 < 0.42f;

        // Enemy flinches when a bullet lands
        Place(_enemy, Shift(Enemy, new Vector2(hit ? 0.02f : 0f, 0f)), 0.24f);

        // && binds tighter than ||, so the bullet shows during flight for landing shots, and for
        // the last shot until t0 = 0.48.
        if (fly > 0f && fly < 1f || (taken && t0 < 0.48f))
        {
            Vector2 from = Shift(Me, new Vector2(0.1f, 0.02f));
            Vector2 to = taken ? Shift(Enemy, new Vector2(0.15f, 0.3f)) : Shift(Enemy, new Vector2(-0.08f, 0.02f));
            // LerpUnclamped lets the last shot carry on past its target, reaching 1.6 times the
            // path at t0 = 0.48. Each shot is 0.012 larger than the one before.
            Place(_bullet, Vector2.LerpUnclamped(from, to, t0 / Flight), 0.06f + 0.012f * n);
        }
        else Hide(_bullet);

        if (hit) Place(_spark, Shift(Enemy, new Vector2(-0.08f, 0.02f)), 0.1f + 0.02f * n, t * 500f);
        else Hide(_spark);

        // Counts the landed shots, capped at three. At t = 0.9, n = 1 and the second shot has
        // landed, so two pips show.
        int gone = Mathf.Min(_pips.Length, n + (fly >= 1f && !taken ? 1 : 0));
        bool showingText = taken && t0 >= Flight;
        for (int i = 0; i < _pips.Length; i++)
        {
            if (i >= gone) { Hide(_pips[i]); continue; }
            Place(_pips[i], Shift(Me, new Vector2(-0.1f + i * 0.1f, 0.22f)), 0.055f);
            Tint(_pips[i], showingText ? Grey : Gold);
        }
    }
}
