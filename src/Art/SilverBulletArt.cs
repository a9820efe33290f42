/*
 * Fires four bullets from Shooter to Target, each starting at its Shots time and crossing in
 * Flight seconds. The last entry is the silver bullet, drawn larger and trailing twinkles. Its
 * arrival time, Shots[last]+Flight, drives the target's knock-back and the impact flash, so
 * changing Shots or Flight moves both. Both figures fade together from 2.4 s to the 2.8 s loop
 * end.
 */
namespace LanroRex.Art;

// Silver Bullet: three plain shots, then a silver one that hits with a flash and knocks the target back.
public class SilverBulletArt : CardArtAnimation
{
    private static readonly UnityEngine.Vector2 Shooter = new(0.18f, 0.32f);
    private static readonly UnityEngine.Vector2 Target = new(0.82f, 0.32f);
    /// <summary>
    /// The bullet array is sized from this list, and its last entry always becomes the silver shot.
    /// </summary>
    private static readonly float[] Shots = { 0.20f, 0.45f, 0.70f, 1.20f };
    private static readonly UnityEngine.Color Silver = new(0.85f, 0.9f, 1f);
    private const float PlayerSize = 0.22f;
    private const float Flight = 0.35f;
    private UnityEngine.UI.Image _shooter, _target, _flash;
    private UnityEngine.UI.Image[] _bullets, _twinkles;

    protected override float Loop => 2.8f;

    protected override void Build()
    {
        _shooter = Piece("player", PlayerColor);
        _target = Piece("player", EnemyColor);
        _bullets = new UnityEngine.UI.Image[Shots.Length];
        for (var i = 0; i < _bullets.Length; i++)
            _bullets[i] = Piece("bullet", i == Shots.Length - 1 ? Silver : UnityEngine.Color.white);
        _twinkles = new UnityEngine.UI.Image[2];
        for (var i = 0; i < _twinkles.Length; i++) _twinkles[i] = Piece("twinkle", UnityEngine.Color.white);
        _flash = Piece("twinkle", Silver);
    }

    protected override void Animate(float t)
    {
        var alive = 1f - Phase(t, 2.4f, 0.4f);
        var hitIndex = Shots.Length - 1;
        var hitElapsed = t - Shots[hitIndex] - Flight;
        // hitElapsed is the time since the silver bullet landed at 1.55 s. bow rises to 0.05 at
        // 0.2 s after impact and falls back near zero by 0.4 s, where the Min holds the sine at
        // PI.
        var bow = hitElapsed > 0f ? UnityEngine.Mathf.Sin(UnityEngine.Mathf.Min(hitElapsed, 0.4f) / 0.4f * UnityEngine.Mathf.PI) * 0.05f : 0f;

        Place(_shooter, Shooter, PlayerSize, 0f, alive, 1f, 1f);
        // The target is pushed right by bow and tilted by -bow*300, which is 15 degrees at the
        // peak.
        Place(_target, Target + new UnityEngine.Vector2(bow, 0f), PlayerSize, -bow * 300f, alive, 1f, 1f);

        for (var i = 0; i < Shots.Length; i++)
        {
            // f is this bullet's progress across its flight; outside 0 to 1 the bullet either has
            // not fired yet or has already landed.
            var f = (t - Shots[i]) / Flight;
            if (f < 0f || f > 1f)
            {
                Hide(_bullets[i]);
                continue;
            }
            var pos = UnityEngine.Vector2.Lerp(Shooter + new UnityEngine.Vector2(0.08f, 0f),
                Target - new UnityEngine.Vector2(0.07f, 0f), f);
            var silver = i == hitIndex;
            Place(_bullets[i], pos, silver ? 0.10f : 0.05f, 0f, 1f, silver ? 2.2f : 1.6f, 1f);
            if (silver)
                for (var p = 0; p < _twinkles.Length; p++)
                    Place(_twinkles[p], pos + new UnityEngine.Vector2(-0.03f - 0.05f * p, p == 0 ? 0.04f : -0.04f),
                        0.05f, t * 400f + p * 45f, 0.5f + 0.5f * UnityEngine.Mathf.Sin(t * 20f + p), 1f, 1f);
        }
        // The twinkles are placed only in the silver bullet's pass of the loop, so outside its
        // flight they must be hidden here.
        if (t < Shots[hitIndex] || t > Shots[hitIndex] + Flight)
            foreach (var tw in _twinkles) Hide(tw);

        // The flash runs for Flight seconds after impact. As pop rises it grows from 0.1 to 0.4,
        // turns to 90 degrees and fades.
        var pop = Phase(hitElapsed, 0f, Flight);
        if (hitElapsed > 0f && pop < 1f)
        {
            Place(_flash, Target - new UnityEngine.Vector2(0.04f, 0f), UnityEngine.Mathf.Lerp(0.1f, 0.4f, EaseOut(pop)),
                pop * 90f, 1f - pop, 1f, 1f);
        }
        else Hide(_flash);
    }
}
