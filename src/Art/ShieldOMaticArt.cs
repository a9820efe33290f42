/*
 * Draws a player, an incoming bullet, a shield and a flash, and Animate places every piece from
 * the loop time t alone, so no state carries over between frames. The bullet arrives at Incoming.
 * The shield is timed to be up a little earlier. The flash and the ricochet both start from the
 * same impact point.
 */
namespace LanroRex.Art;

// Shield-O-Matic: a bullet comes in, the shield is raised just in time, and the hit lands on it.
public class ShieldOMaticArt : CardArtAnimation
{
    private static readonly UnityEngine.Vector2 PlayerPos = new(0.30f, 0.45f);
    private const float PlayerSize = 0.36f;
    private const float ShieldSize = 0.62f;
    private const float Incoming = 0.80f;
    /// <summary>
    /// The shield raise runs from 0.62 over 0.12 s, so it is complete by 0.74, before the bullet
    /// lands at 0.80.
    /// </summary>
    private const float ShieldUp = 0.62f;

    private UnityEngine.UI.Image _player, _shield, _bullet, _flash;

    protected override float Loop => 2.4f;

    protected override void Build()
    {
        _player = Piece("player", PlayerColor);
        _bullet = Piece("bullet", new UnityEngine.Color(1f, 0.40f, 0.30f));
        _shield = Piece("shield");
        _flash = Piece("twinkle", new UnityEngine.Color(0.8f, 0.92f, 1f));
    }

    protected override void Animate(float t)
    {
        Place(_player, PlayerPos, PlayerSize, 0f, 1f, 1f, 1f);
        // The impact point sits to the right of the player; the bullet aims at it and the flash
        // appears on it.
        var hit = Shift(PlayerPos, new UnityEngine.Vector2(0.279f, 0f));

        // the bullet comes at the spot the shield will take
        if (t < Incoming)
        {
            var k = t / Incoming;
            Place(_bullet, UnityEngine.Vector2.Lerp(new UnityEngine.Vector2(1.15f, hit.y), hit, k), 0.08f, 180f, 1f, 1f, 1f);
        }
        else
        {
            // After impact the bullet glances up and to the right for 0.5 s and gets zero opacity
            // once k reaches 1.
            var k = Phase(t, Incoming, 0.5f);
            Place(_bullet, UnityEngine.Vector2.Lerp(hit, new UnityEngine.Vector2(1.25f, hit.y + 0.25f), k), 0.08f, 12f,
                k < 1f ? 1f : 0f, 1f, 1f);
        }

        var raise = Phase(t, ShieldUp, 0.12f);
        var fade = Phase(t, 1.05f, 0.4f);
        // The opacity raise*(1-fade) keeps the shield invisible before 0.62 and fades it out from
        // 1.05 to 1.45.
        Place(_shield, PlayerPos, ShieldSize * (0.6f + 0.4f * Spring(raise)), 0f, raise * (1f - fade), 1f, 1f);

        // The flash lives from 0.80 to 1.05. Its size follows sin(hitK*PI), so it peaks at 0.30
        // halfway, at 0.925 s.
        var hitK = Phase(t, Incoming, 0.25f);
        if (hitK > 0f && hitK < 1f)
            Place(_flash, hit, 0.30f * UnityEngine.Mathf.Sin(hitK * UnityEngine.Mathf.PI), hitK * 120f, 1f, 1f, 1f);
        else Hide(_flash);
    }
}
