/*
 * Draws a black hole in three phases driven by t. Until Warn, a pulsing warning ring shrinks to
 * the core size. During the live phase of length Life, the glow, rim and core pop in and out while
 * motes, the enemy and a bullet are drawn inward. From 2.8 s to the 3.2 s loop end, only the enemy
 * fades back in. The age, live and pop values computed at the top gate every piece after them.
 */
namespace LanroRex.Art;

// Singularity: a warning ring closes into a black hole that pulls in motes, the enemy and your bullet, then collapses.
public class SingularityArt : CardArtAnimation
{
    private static readonly UnityEngine.Vector2 Hole = new(0.5f, 0.5f);
    private static readonly UnityEngine.Color Purple = new(0.55f, 0.2f, 0.9f);
    private const int Motes = 12;
    private const float Warn = 0.6f;
    private const float Life = 2.2f;
    private const float CoreSize = 0.16f;
    private UnityEngine.UI.Image _glow, _warn, _rim, _core, _enemy, _bullet;
    private readonly UnityEngine.UI.Image[] _motes = new UnityEngine.UI.Image[Motes];

    protected override float Loop => 3.2f;

    protected override void Build()
    {
        _glow = Piece("orb", new UnityEngine.Color(0.3f, 0.05f, 0.5f));
        _warn = Piece("ring", Purple);
        for (var i = 0; i < Motes; i++) _motes[i] = Piece("disc", new UnityEngine.Color(0.8f, 0.5f, 1f));
        _enemy = Piece("player", EnemyColor);
        _bullet = Piece("bullet", new UnityEngine.Color(1f, 0.7f, 0.3f));
        _rim = Piece("ring", Purple);
        _core = Piece("disc", UnityEngine.Color.black);
    }

    protected override void Animate(float t)
    {
        var form = Phase(t, 0f, Warn);
        var age = t - Warn;
        var live = age > 0f && age < Life;
        // pop springs up over the first 0.3 s of life and ramps down over the last 0.3 s, age 1.9
        // to 2.2. It is 0 outside life, which shrinks the glow, rim and core to nothing.
        var pop = live ? Spring(UnityEngine.Mathf.Clamp01(age / 0.3f)) * UnityEngine.Mathf.Clamp01((Life - age) / 0.3f) : 0f;

        // warning -> the hole
        if (!live && t < Warn)
            Place(_warn, Hole, UnityEngine.Mathf.Lerp(0.9f, CoreSize, form), 0f, 0.25f + 0.25f * UnityEngine.Mathf.Sin(t * 30f), 1f, 1f);
        else Hide(_warn);

        Place(_glow, Hole, 0.9f * pop, 0f, 0.35f * pop, 1f, 1f);
        Place(_rim, Hole, 0.135f * 1.6f * pop * (1f + 0.08f * UnityEngine.Mathf.Sin(t * 12f)), 0f, 0.9f * pop, 1f, 1f);
        Place(_core, Hole, CoreSize * pop * (1f + 0.05f * UnityEngine.Mathf.Sin(t * 17f)), 0f, pop, 1f, 1f);

        // motes spiralling in
        for (var i = 0; i < Motes; i++)
        {
            if (!live) { Hide(_motes[i]); continue; }
            // Each mote travels inward once every 1/0.7 s, about 1.43 s, starting from a
            // Hash-chosen offset. Squaring phase in the radius makes the mote speed up near the
            // hole, and phase*7 adds 7 radians of spin per trip.
            var phase = (age * 0.7f + Hash(i)) % 1f;           // 0 at the rim, 1 at the hole
            var radius = UnityEngine.Mathf.Lerp(0.42f, 0.05f, phase * phase);
            var angle = Hash(i + 7) * 6.28f + phase * 7f;
            Place(_motes[i], Shift(Hole, new UnityEngine.Vector2(UnityEngine.Mathf.Cos(angle), UnityEngine.Mathf.Sin(angle)) * radius),
                0.03f + 0.02f * phase, 0f, pop * (0.3f + 0.7f * phase), 1f, 1f);
        }

        // the enemy: pulled in and swallowed, then faded back in before the loop restarts
        var took = live ? Phase(age, 0.3f, 1.3f) : 0f;
        // Before Warn, took is 0, so the enemy waits at its start spot at full size. From age 0.3
        // to 1.6 it is pulled in along e=took², shrinking to 10% while its last two Place factors
        // move to 1.8 and 0.7.
        if (t < Warn || (live && took < 1f))
        {
            var e = took * took;
            var pos = Shift(Hole, new UnityEngine.Vector2(UnityEngine.Mathf.Lerp(0.36f, 0f, e), UnityEngine.Mathf.Lerp(-0.18f, 0f, e)));
            Place(_enemy, pos, 0.18f * (1f - 0.9f * e), 0f, 1f, 1f + 0.8f * e, 1f - 0.3f * e);
        }
        else if (!live && t >= Loop - 0.4f)
            Place(_enemy, Shift(Hole, new UnityEngine.Vector2(0.36f, -0.18f)), 0.18f, 0f, Phase(t, Loop - 0.4f, 0.3f), 1f, 1f);
        else Hide(_enemy);

        // your bullet curving into it, smaller all the while
        var curve = live ? Phase(age, 0.2f, 0.9f) : 0f;
        if (curve > 0f && curve < 1f)
        {
            // Between age 0.2 and 1.1 the bullet runs from 0.42 left of the hole to its centre,
            // its height dropping from 0.3 with curve².
            var off = UnityEngine.Mathf.Lerp(-0.42f, 0f, curve);
            var bend = UnityEngine.Mathf.Lerp(0.3f, 0f, curve * curve);
            Place(_bullet, Shift(Hole, new UnityEngine.Vector2(off, bend)), 0.06f * (1f - 0.7f * curve),
                UnityEngine.Mathf.Atan2(-0.6f * curve, 0.42f) * 57.29578f, 1f, 1.5f, 1f);
        }
        else Hide(_bullet);
    }
}
