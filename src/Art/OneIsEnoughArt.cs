/*
 * Loops a shot where four small bullets merge into one large bullet, which is fired at the enemy,
 * followed by a stopwatch showing the reload. Animate derives each stage from t alone. The merge
 * runs from 0.15 to 0.6 s. The large bullet drops to the gun from 0.7 to 0.9 s and flies until 1.2
 * s. The hit lasts until 1.5 s, and the watch turns once over the last 1.2 s.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art;

public class OneIsEnoughArt : CardArtAnimation
{
    private static readonly Vector2 Me = new Vector2(0.2f, 0.4f);
    private static readonly Vector2 Enemy = new Vector2(0.8f, 0.4f);
    private static readonly Vector2 Watch = new Vector2(0.2f, 0.75f);
    private static readonly Color Gold = new Color(1f, 0.82f, 0.25f);
    private const int Small = 4;
    private const float Merge = 0.6f;
    private const float Fire = 0.9f;
    private const float Travel = 0.3f;
    private const float Reload = 1.2f;

    private Image _player, _enemy, _big, _glow, _flash, _hit, _watch, _hand;
    private readonly Image[] _small = new Image[Small];

    protected override float Loop => 2.7f;

    protected override void Build()
    {
        _enemy = Piece("player", EnemyColor);
        _player = Piece("player", PlayerColor);
        for (int i = 0; i < Small; i++) _small[i] = Piece("bullet", new Color(1f, 0.7f, 0.3f));
        _glow = Piece("orb", Gold);
        _big = Piece("bullet", Gold);
        _flash = Piece("spark", Gold);
        _hit = Piece("spark", Color.white);
        _watch = Piece("stopwatch");
        _hand = Piece("square", new Color(0.85f, 0.15f, 0.15f));
    }

    protected override void Animate(float t)
    {
        Place(_player, Me, 0.2f);

        // Four little shots rise above the gun and snap together
        Vector2 top = Me + new Vector2(0f, 0.2f);
        float merge = EaseInOut(Phase(t, 0.15f, Merge - 0.15f));
        for (int i = 0; i < Small; i++)
        {
            if (t >= Merge) { Hide(_small[i]); continue; }
            // The offsets start at -0.105, -0.035, 0.035 and 0.105 and shrink to zero as merge
            // reaches 1.
            Vector2 p = new Vector2((i - (Small - 1) / 2f) * 0.07f * (1f - merge), 0f);
            Place(_small[i], Shift(top, p), 0.035f, 90, alpha: 1f - 0.5f * merge, stretchX: 1.6f);
        }

        // One fat bullet flies to the enemy
        Vector2 gun = Me + new Vector2(0.1f, 0.01f);
        // The large bullet springs up to full size over the 0.25 s after the merge.
        float gather = Spring(Phase(t, Merge, 0.25f));
        float fire = Phase(t, Fire, Travel);
        if (t >= Merge && fire < 1f)
        {
            // The inner lerp moves the bullet from above the player down to the gun. The outer
            // lerp then carries that point to just short of the enemy as fire goes from 0 to 1.
            Vector2 now = Vector2.Lerp(Vector2.Lerp(top, gun, EaseInOut(Phase(t, 0.7f, 0.2f))), Enemy - new Vector2(0.06f, 0f), fire);
            // Turns the bullet from pointing up (90) to pointing forward (0) during the drop.
            float gunFade = Mathf.Lerp(90f, 0f, Phase(t, 0.7f, 0.2f));
            Place(_glow, now, 0.13f * gather, alpha: 0.4f);
            Place(_big, now, 0.06f * gather, gunFade, stretchX: 1.8f);
        }
        else { Hide(_glow); Hide(_big); }

        if (t > Fire && t < Fire + 0.07f) Place(_flash, gun, 0.1f, t * 900f);
        else Hide(_flash);

        float hit = Phase(t, 1.2f, Travel);
        if (hit > 0f && hit < 1f)
        {
            Place(_hit, Enemy, 0.2f, t * 600f, 1f - hit);
            Shake(0.015f * (1f - hit));
        }
        else Hide(_hit);

        // Half a sine over the hit, so the enemy leans back most at hit = 0.5 and is upright again
        // once hit reaches 1.
        float flinch = hit > 0f ? Mathf.Sin(Mathf.Min(1f, hit) * Mathf.PI) : 0f;
        Place(_enemy, Enemy + new Vector2(0.06f * flinch, 0f), 0.2f, -30f * flinch);

        float wait = Phase(t, Loop - Reload, Reload);
        if (wait > 0f)
        {
            float deg = -360f * wait;
            Place(_watch, Watch, 0.18f);
            Vector2 d = Rotate(Vector2.up, deg);
            Vector2 c = Watch + new Vector2(0f, -0.015f);
            // The hand box is 0.066 long and centred 0.033 along d, so one end stays on the watch
            // centre c while it turns. Only the x part of that offset is divided by Aspect.
            PlaceBox(_hand, c + new Vector2(d.x * 0.033f / Aspect, d.y * 0.033f), new Vector2(0.01f, 0.066f), deg);
        }
        else { Hide(_watch); Hide(_hand); }
    }
}
