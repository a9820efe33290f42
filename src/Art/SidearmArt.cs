/*
 * Plays two rounds of fire in one loop. First three big bullets fly from beside the player. Then,
 * while a reload ring spins, a pistol appears and fires three small bullets, and an ammo row above
 * the player loses one round per shot. All timing comes from the Big and Small start times,
 * Flight, ReloadStart, ReloadTime and Swap. The per-shot loop collects the firing, swapOut and
 * flash values that the spark, pistol and flash drawing after it read.
 */
namespace LanroRex.Art;

// Sidearm: three big shots, then while the main gun reloads a pistol fires three small ones, one round at a time.
public class SidearmArt : CardArtAnimation
{
    private static readonly UnityEngine.Vector2 Me = new(0.20f, 0.40f);
    private static readonly UnityEngine.Vector2 Enemy = new(0.82f, 0.40f);
    private const float Size = 0.26f;
    private static readonly float[] Big = { 0.10f, 0.35f, 0.60f };
    /// <summary>
    /// The small shots start after the last big bullet lands at 0.82 and fall inside the reload
    /// window of 0.85 to 2.40.
    /// </summary>
    private static readonly float[] Small = { 1.10f, 1.45f, 1.80f };
    private const float Flight = 0.22f;
    private const float ReloadStart = 0.85f;
    private const float ReloadTime = 1.55f;
    /// <summary>
    /// Used both as a duration in seconds and as an x offset from the player, for the pistol and
    /// for the big bullets' start.
    /// </summary>
    private const float Swap = 0.15f;

    private UnityEngine.UI.Image _me, _enemy, _pistol, _ring, _spark, _flash;
    private readonly UnityEngine.UI.Image[] _big = new UnityEngine.UI.Image[3];
    private readonly UnityEngine.UI.Image[] _small = new UnityEngine.UI.Image[3];
    private readonly UnityEngine.UI.Image[] _ammo = new UnityEngine.UI.Image[3];

    protected override float Loop => 2.8f;

    protected override void Build()
    {
        _ring = Piece("ring", UnityEngine.Color.white);
        _me = Piece("player", PlayerColor);
        _enemy = Piece("player", EnemyColor);
        _pistol = Piece("pistol");
        _flash = Piece("spark", new UnityEngine.Color(1f, 0.85f, 0.4f));
        for (var i = 0; i < 3; i++)
        {
            _big[i] = Piece("bullet", new UnityEngine.Color(1f, 0.9f, 0.4f));
            _small[i] = Piece("bullet", new UnityEngine.Color(1f, 0.95f, 0.75f));
            _ammo[i] = Piece("round");
        }
        _spark = Piece("spark", new UnityEngine.Color(1f, 0.9f, 0.5f));
    }

    protected override void Animate(float t)
    {
        Place(_me, Me, Size, 0f, 1f, 1f, 1f);
        Place(_enemy, Enemy, Size, 0f, 1f, 1f, 1f);
        var sidekick = Shift(Me, new UnityEngine.Vector2(0.24f, 0.02f));
        var target = Shift(Enemy, new UnityEngine.Vector2(-0.08f, 0f));

        var firing = false;
        var swapOut = 0f;
        var flash = 0f;
        for (var i = 0; i < 3; i++)
        {
            var b = Phase(t, Big[i], Flight);
            var s = Phase(t, Small[i], Flight);
            if (b > 0f && b < 1f) Place(_big[i], UnityEngine.Vector2.Lerp(Shift(Me, new UnityEngine.Vector2(Swap, 0f)), target, b), 0.06f, 0f, 1f, 1f, 1f);
            else Hide(_big[i]);
            if (s > 0f && s < 1f) Place(_small[i], UnityEngine.Vector2.Lerp(sidekick, target, s), 0.035f, 0f, 1f, 1f, 1f);
            else Hide(_small[i]);

            // Because && binds tighter than ||, the spark shows for 0.1 s after either a big or a
            // small bullet lands. For the first big shot that window is 0.32 to 0.42 s.
            firing |= t > Big[i] + Flight && t < Big[i] + Flight + 0.1f || t > Small[i] + Flight && t < Small[i] + Flight + 0.1f;

            var pop = Phase(t, Small[i], Swap);
            if (pop > 0f && pop < 1f)
            {
                // For 0.15 s after each small shot the pistol kicks back, and Max keeps the
                // stronger value if windows overlap. The muzzle flash uses only the first half of
                // that window, dropping from 1 to 0 over 0.075 s.
                swapOut = UnityEngine.Mathf.Max(swapOut, 1f - pop);
                flash = UnityEngine.Mathf.Max(flash, pop < 0.5f ? 1 - 2 * pop : 0f);
            }
        }
        if (firing) Place(_spark, target, 0.08f, t * 500f, 1f, 1f, 1f);
        else Hide(_spark);

        var reload = Phase(t, ReloadStart, ReloadTime);
        if (reload > 0f && reload < 1f)
            Place(_ring, Me, 0.39f, -reload * 360f * 2f, 0.55f, 1f, 1f);
        else Hide(_ring);

        var gunTime = t - ReloadStart;
        // The pistol shows from ReloadStart until gunEnd + Swap, and the span from 2.0 to 2.15 is
        // its fade.
        var gunEnd = Small[2] + 0.2f;
        if (gunTime > 0f && t < gunEnd + Swap)
        {
            // The pistol scales in over the first 0.15 s after ReloadStart and out over 0.15 s
            // after gunEnd. The ammo row uses the same factor, so it grows and shrinks with the
            // pistol.
            var show = EaseOut(UnityEngine.Mathf.Clamp01(gunTime / Swap)) * (1f - Phase(t, gunEnd, Swap));
            Place(_pistol, Shift(Me, new UnityEngine.Vector2(Swap - 0.025f * swapOut, 0.01f)),
                0.13f * show, 14f * swapOut, 1f, 1f, 1f);
            if (flash > 0f)
                Place(_flash, Shift(sidekick, new UnityEngine.Vector2(-0.01f, 0f)), 0.07f * flash, t * 700f, 1f, 1f, 1f);
            else Hide(_flash);
            for (var i = 0; i < 3; i++)
            {
                // The rounds sit at x offsets -0.05, 0 and 0.05 above the player, and each
                // disappears once its small shot starts, counting down the clip.
                if (t < Small[i])
                    Place(_ammo[i], Shift(Me, new UnityEngine.Vector2(-0.05f + 0.05f * i, 0.25f)), 0.03f * show, 90f, 1f, 1f, 1f);
                else Hide(_ammo[i]);
            }
        }
        else
        {
            Hide(_pistol); Hide(_flash);
            foreach (var a in _ammo) Hide(a);
        }
    }
}
