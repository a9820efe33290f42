/*
 * Shows a marked target on a 2.6-second loop. The player's shot at 0.2 s lands with a small spark
 * and brings up a red scope on the enemy. The green ally's shot at 1.0 s then lands with an
 * explosion, screen shake and knockback. Each shot flies for Flight = 0.25 s, so the two impacts
 * fall at 0.45 s and 1.25 s.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art;

public class MarkedTargetArt : CardArtAnimation
{
    private static readonly Vector2 Me = new(0.15f, 0.34f);
    private static readonly Vector2 Ally = new(0.32f, 0.72f);
    private static readonly Vector2 Enemy = new(0.78f, 0.4f);
    private static readonly Color Red = new(1f, 0.15f, 0.12f);
    private static readonly Color Green = new(0.4f, 0.85f, 0.35f);

    private const float Size = 0.24f;
    private const float Shot1 = 0.2f;
    private const float Shot2 = 1f;
    private const float Flight = 0.25f;

    private Image _me;
    private Image _ally;
    private Image _enemy;
    private Image _bullet1;
    private Image _bullet2;
    private Image _sight;
    private Image _spark;
    private Image _boom;

    protected override float Loop => 2.6f;

    protected override void Build()
    {
        _me = Piece("player", PlayerColor);
        _ally = Piece("player", Green);
        _enemy = Piece("player", EnemyColor);
        _bullet1 = Piece("bullet", new Color(1f, 0.9f, 0.4f));
        _bullet2 = Piece("bullet", new Color(0.7f, 1f, 0.6f));
        _sight = Piece("scope", Red);
        _spark = Piece("spark", new Color(1f, 0.85f, 0.35f));
        _boom = Piece("boom", new Color(1f, 0.35f, 0.2f));
    }

    protected override void Animate(float t)
    {
        Place(_me, Me, Size);
        Place(_ally, Ally, Size);

        float h1 = Phase(t, Shot1, Flight);
        float h2 = Phase(t, Shot2, Flight);
        float hit = Phase(t, Shot2 + Flight, 0.3f);

        // The knockback pushes the enemy right by up to 0.05 and back, peaking halfway through the
        // 0.3-second hit; the scope uses the same offset so it stays on the enemy.
        var target = Shift(Enemy, new Vector2(0.05f * Mathf.Sin(hit * Mathf.PI), 0));
        Place(_enemy, target, Size);

        var impact = Shift(Enemy, new Vector2(-0.08f, 0));
        if (h1 > 0 && h1 < 1)
        {
            var from = Shift(Me, new Vector2(0.1f, 0));
            Place(_bullet1, Vector2.Lerp(from, impact, h1), 0.045f, 4);
        }
        else Hide(_bullet1);

        if (h2 > 0 && h2 < 1)
        {
            var from = Shift(Ally, new Vector2(0.1f, -0.03f));
            var d = impact - from;
            // The x difference is multiplied by Aspect before the angle is taken, and the result
            // turns the bullet along its path down from the raised ally.
            Place(_bullet2, Vector2.Lerp(from, impact, h2), 0.045f,
                Mathf.Atan2(d.y, d.x * Aspect) * Mathf.Rad2Deg);
        }
        else Hide(_bullet2);

        float bang = Phase(t, Shot1 + Flight, 0.2f);
        if (bang > 0 && bang < 1) Place(_spark, impact, 0.08f * (1 - bang), t * 500);
        else Hide(_spark);

        if (hit > 0 && hit < 1)
        {
            Place(_boom, impact, 0.3f * EaseOut(hit), hit * 60, 1 - hit);
            Shake(0.02f * (1 - hit));
        }
        else Hide(_boom);

        // The scope appears when the first bullet lands and stays for 1.9 s, until t = 2.35.
        float aimT = t - Shot1 - Flight;
        if (aimT > 0 && aimT < 1.9f)
        {
            float k = Mathf.Clamp01(aimT / 0.2f);
            // After 1.5 s of aiming, alpha toggles between 0.3 and k every sixteenth of a second.
            bool flick = aimT > 1.5f && Mathf.Repeat(aimT * 8, 1) < 0.5f;
            Place(_sight, Shift(Enemy, new Vector2(0.05f * Mathf.Sin(hit * Mathf.PI), 0)),
                0.324f * Mathf.Lerp(1.8f, 1f, EaseOut(k)), aimT * 45, flick ? 0.3f : k);
        }
        else Hide(_sight);
    }
}
