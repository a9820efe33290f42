/*
 * Loops two enemy bullets being blocked by a shield from an orb above the player, then a stopwatch
 * counting down its cooldown. The bullet loop sets the hit and callout flags, which drive the orb
 * glow, the shield and the spark. After BlockEnd the shield turns grey and regrows while the watch
 * turns once over Wait, so the loop lasts 2.3 s.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art;

public class OrbOfLesserDefenseArt : CardArtAnimation
{
    private static readonly Vector2 Me = new Vector2(0.25f, 0.36f);
    private static readonly Vector2 Enemy = new Vector2(0.82f, 0.36f);
    private static readonly Vector2 Watch = new Vector2(0.25f, 0.78f);
    private static readonly Color Pink = new Color(1f, 0.45f, 0.85f);
    private const float First = 0.3f;
    private const float Gap = 0.25f;
    private const float Travel = 0.3f;
    private const float Wait = 1.2f;
    private const float BlockEnd = 1.1f;

    private Image _player, _enemy, _orb, _glow, _shield, _spark, _watch, _hand;
    private readonly Image[] _bullets = new Image[2];

    protected override float Loop => BlockEnd + Wait;

    protected override void Build()
    {
        _enemy = Piece("player", EnemyColor);
        _player = Piece("player", PlayerColor);
        _shield = Piece("shield");
        _spark = Piece("spark", new Color(1f, 0.7f, 0.95f));
        _bullets[0] = Piece("bullet", EnemyColor);
        _bullets[1] = Piece("bullet", EnemyColor);
        _glow = Piece("orb", Pink);
        _orb = Piece("orb", Color.Lerp(Pink, Color.white, 0.4f));
        _watch = Piece("stopwatch");
        _hand = Piece("square", new Color(0.85f, 0.15f, 0.15f));
    }

    protected override void Animate(float t)
    {
        Place(_player, Me, 0.2f);
        Place(_enemy, Enemy, 0.2f);

        bool hit = false;
        bool callout = false;
        for (int i = 0; i < _bullets.Length; i++)
        {
            // Bullet 0 flies from 0.3 to 0.6 s and bullet 1 from 0.55 to 0.85 s. s runs from 0 to
            // 1 over each flight.
            float s = (t - First - i * Gap) / Travel;
            if (s < 0f || s >= 1f)
            {
                Hide(_bullets[i]);
                // The flags stay set after landing: hit for 0.075 s and callout for 0.09 s.
                hit |= s >= 1f && s < 1.25f;
                callout |= s >= 1f && s < 1.3f;
                continue;
            }
            // Callout also starts in the last fifth of each flight, so the shield is up before the
            // bullet arrives.
            callout |= s > 0.8f;
            Place(_bullets[i], Vector2.Lerp(Enemy - new Vector2(0.08f, 0f), Me + new Vector2(0.11f, 0f), s), 0.04f, 180f, stretchX: 1.6f);
        }

        // The orb bobs above the player and glows brighter while blocking
        Vector2 orb = Me + new Vector2(0f, 0.2f + 0.015f * Mathf.Sin(t * 5f));
        // While blocking, the glow grows from 0.08 to 0.13 and its alpha rises from 0.3 to 0.7.
        Place(_glow, orb, callout ? 0.13f : 0.08f, alpha: callout ? 0.7f : 0.3f);
        Place(_orb, orb, 0.05f);

        bool done = t > BlockEnd;
        // The tint is set back to white here because the cooldown branch below leaves it grey.
        if (callout) { Tint(_shield, Color.white); Place(_shield, Me + new Vector2(0.03f, 0f), 0.3f, alpha: 0.95f); }
        else if (done)
        {
            Tint(_shield, new Color(0.5f, 0.5f, 0.5f));
            // The grey shield grows from 60% to full size (0.18 to 0.3) over the wait.
            Place(_shield, Me + new Vector2(0.03f, 0f), 0.3f * (0.6f + 0.4f * Phase(t, BlockEnd, Wait)), alpha: 0.35f);
        }
        else Hide(_shield);

        if (hit) Place(_spark, Me + new Vector2(0.12f, 0f), 0.07f, t * 700f);
        else Hide(_spark);

        if (done)
        {
            float wait = Phase(t, BlockEnd, Wait);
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
