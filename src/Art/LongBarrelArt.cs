/*
 * Loops a gunshot twice per cycle. The player recoils behind a muzzle flash, and a bullet with a
 * trailing streak crosses to the enemy. When it lands, the enemy blinks white, jerks back and
 * shows a spinning spark. Build makes the six images once, and Animate places every one of them
 * from the time alone. Using t modulo Every makes the 1.6-second Loop play two identical
 * 0.8-second shots.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art;

public class LongBarrelArt : CardArtAnimation
{
    private static readonly Vector2 Me = new(0.18f, 0.4f);
    private static readonly Vector2 Enemy = new(0.84f, 0.4f);

    private const float Every = 0.8f;
    private const float Flight = 0.09f;
    private const float Size = 0.22f;

    private Image _me;
    private Image _enemy;
    private Image _bullet;
    private Image _streak;
    private Image _flash;
    private Image _spark;

    protected override float Loop => Every * 2;

    protected override void Build()
    {
        _me = Piece("player", PlayerColor);
        _enemy = Piece("player", EnemyColor);
        _streak = Piece("bullet", new Color(1f, 0.95f, 0.7f));
        _bullet = Piece("bullet", new Color(1f, 0.9f, 0.4f));
        _flash = Piece("spark", new Color(1f, 0.85f, 0.4f));
        _spark = Piece("spark", new Color(1f, 0.9f, 0.5f));
    }

    protected override void Animate(float t)
    {
        float t1 = Mathf.Repeat(t, Every);
        // Recoil falls linearly from 1 at the shot to 0 at 0.15 s; for example, t1 = 0.06 gives
        // 0.6.
        float kick = t1 < 0.15f ? 1 - t1 / 0.15f : 0;

        Place(_me, Shift(Me, new Vector2(-0.02f * kick, 0)), Size);

        // The hit reaction is timed from the bullet's arrival at Flight = 0.09 s and lasts 0.2 s;
        // flinch is its inverse, so the white tint and push are strongest right at impact.
        float struck = Phase(t1, Flight, 0.2f);
        var target = Shift(Enemy, new Vector2(-0.12f, 0));
        float flinch = struck > 0 && struck < 1 ? 1 - struck : 0;
        Tint(_enemy, Color.Lerp(EnemyColor, Color.white, flinch * 0.7f));
        Place(_enemy, Shift(Enemy, new Vector2(0.03f * flinch, 0)), Size);

        var start = Shift(Me, new Vector2(0.14f, 0));
        float f = t1 / Flight;
        if (f < 1)
        {
            var pos = Vector2.Lerp(start, target, f);
            Place(_bullet, pos, 0.05f, 0, 1, 2);
            // The streak sits halfway between muzzle and bullet, and its last argument grows with
            // the distance covered (times Aspect) relative to its 0.03 size, never below 1.
            Place(_streak, Vector2.Lerp(start, pos, 0.5f), 0.03f, 0, 0.45f,
                Mathf.Max(1, Vector2.Distance(start, pos) * Aspect / 0.03f * 0.8f));
        }
        else
        {
            Hide(_bullet);
            Hide(_streak);
        }

        // kick > 0.4 holds only while t1 < 0.09, so the flash lasts exactly as long as the
        // bullet's flight.
        if (kick > 0.4f) Place(_flash, start, 0.08f * kick, t * 700);
        else Hide(_flash);

        if (flinch > 0) Place(_spark, target, 0.1f * flinch, t * 600, flinch);
        else Hide(_spark);
    }
}
