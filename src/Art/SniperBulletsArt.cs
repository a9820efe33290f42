/*
 * Shows a scope drifting from Search onto Target and steadying by Lock, then zooming in. A shot at
 * Shot flashes, shakes the card and knocks the enemy up and away. Near the loop end the enemy
 * fades back in at Target.
 */
namespace LanroRex.Art;

// Sniper Bullets: the scope searches, steadies, and one careful shot lands dead centre.
public class SniperBulletsArt : CardArtAnimation
{
    private static readonly UnityEngine.Vector2 Target = new(0.66f, 0.42f);
    private static readonly UnityEngine.Vector2 Search = new(0.25f, 0.68f);
    private const float Lock = 1.3f;
    private const float Shot = 1.6f;
    private UnityEngine.UI.Image _enemy, _scope, _hit;

    protected override float Loop => 3.0f;

    protected override void Build()
    {
        _enemy = Piece("player", EnemyColor);
        _hit = Piece("spark");
        _scope = Piece("scope");
    }

    protected override void Animate(float t)
    {
        var shot = Phase(t, Shot, 0.7f);
        // In the last 0.4 s the enemy reappears at Target, fading in over 0.35 s, so the loop
        // restarts with it standing.
        if (t >= Loop - 0.4f)
            Place(_enemy, Target, 0.3f, 0f, Phase(t, Loop - 0.4f, 0.35f), 1f, 1f);
        else
        {
            // The knock sends the enemy 0.9 to the right in an arc up to 0.25 high, spinning it.
            // It fades over the last 40% of the 0.7 s knock.
            var pos = Shift(Target, new UnityEngine.Vector2(0.9f * EaseOut(shot), 0.25f * UnityEngine.Mathf.Sin(shot * UnityEngine.Mathf.PI)));
            Place(_enemy, pos, 0.3f, -400f * EaseOut(shot),
                1f - Phase(shot, 0.6f, 0.4f), 1f, 1f);
        }

        var steady = EaseInOut(Phase(t, 0f, Lock));
        // The 0.04 sway dies out as steady reaches 1 at 1.3 s.
        var sway = new UnityEngine.Vector2(UnityEngine.Mathf.Sin(t * 5f), UnityEngine.Mathf.Cos(t * 4f)) * 0.04f * (1f - steady);
        var centre = UnityEngine.Vector2.Lerp(Search, Target, steady) + sway;
        var zoom = EaseOut(Phase(t, Lock, 0.3f));
        // The scope fades out from 1.9 to 2.4 s.
        var gone = Phase(t, 1.9f, 0.5f);
        Place(_scope, centre, UnityEngine.Mathf.Lerp(0.8f, 0.55f, zoom), 0f, 1f - gone, 1f, 1f);

        // The flash and shake last 0.3 s after the shot. The flash size peaks at 0.5 at 1.75 s,
        // and the shake decays linearly.
        var hitK = Phase(t, Shot, 0.3f);
        if (hitK > 0f && hitK < 1f)
        {
            Place(_hit, Target, 0.5f * UnityEngine.Mathf.Sin(hitK * UnityEngine.Mathf.PI), hitK * 60f, 1f, 1f, 1f);
            Shake(0.03f * (1f - hitK));
        }
        else Hide(_hit);
    }
}
