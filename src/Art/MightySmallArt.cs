/*
 * The player shrinks with a sparkle and fires a bullet at a much larger enemy. The impact
 * explodes, shakes the view and knocks the enemy back, and both return to their starting state by
 * the end of the 2.35-second loop. The bullet leaves at ShootAt = 0.8 and takes Travel = 0.45, so
 * it arrives exactly when the impact phase starts at 1.25.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art;

public class MightySmallArt : CardArtAnimation
{
    private static readonly Vector2 Left = new(0.2f, 0.3f);
    private static readonly Vector2 Right = new(0.78f, 0.34f);

    private const float Big = 0.22f;
    private const float Small = 0.1f;
    private const float EnemySize = 0.3f;
    private const float ShrinkTime = 0.5f;
    private const float ShootAt = 0.8f;
    private const float Travel = 0.45f;
    private const float BoomTime = 0.5f;

    private Image _left;
    private Image _right;
    private Image _bullet;
    private Image _boom;
    private Image _twinkle;

    protected override float Loop => 2.35f;

    protected override void Build()
    {
        _right = Piece("player", EnemyColor);
        _twinkle = Piece("twinkle");
        _left = Piece("player", PlayerColor);
        _bullet = Piece("bullet", new Color(1f, 0.4f, 0.2f));
        _boom = Piece("boom");
    }

    protected override void Animate(float t)
    {
        // Shrinking starts at t = 0.1, and grow runs over the last 0.3 s of the loop.
        float shrink = Spring(Phase(t, 0.1f, ShrinkTime));
        float grow = Phase(t, Loop - 0.3f, 0.3f);
        float size = Mathf.Lerp(Mathf.Lerp(Big, Small, shrink), Big, grow);
        float wind = Mathf.Sin(Phase(t, ShootAt, 0.25f) * Mathf.PI) * 0.05f;
        // Subtracting half the lost size lowers the figure as it shrinks; at Small, the centre
        // drops by (0.22 − 0.1) / 2 = 0.06. wind pulls it back by at most 0.05 while it fires.
        Place(_left, new Vector2(Left.x - wind, Left.y - (Big - size) / 2), size);

        float wink = Phase(t, 0.4f, 0.4f);
        if (wink > 0 && wink < 1)
            Place(_twinkle, new Vector2(Left.x + 0.05f, Left.y + 0.06f), 0.12f * Mathf.Sin(wink * Mathf.PI),
                wink * 90);
        else Hide(_twinkle);

        float fired = Phase(t, ShootAt, Travel);
        float impact = Phase(t, 1.25f, BoomTime);
        // The knockback rises to full over the first half of the impact, then a second phase from
        // 1.75 s brings it back to 0 by 2.25 s.
        float flinch = impact > 0 ? Mathf.Sin(Mathf.Min(1f, impact * 2) * Mathf.PI * 0.5f) * (1 - Phase(t, Loop - 0.6f, 0.5f)) : 0;
        Place(_right, Right + new Vector2(0.1f * flinch, 0), EnemySize, -25 * flinch);

        if (fired > 0 && fired < 1)
        {
            float right = Mathf.Lerp(Left.x + 0.06f, Right.x - 0.12f, fired);
            Place(_bullet, new Vector2(right, Right.y - 0.02f), 0.13f, 0, 1, 1.8f);
        }
        else Hide(_bullet);

        if (impact > 0 && impact < 1)
        {
            Place(_boom, Right, 0.55f * Spring(impact), impact * 30, 1 - impact);
            // Shake runs only during the first 30% of the explosion, weakening linearly to 0.
            if (impact < 0.3f) Shake(0.025f * (1 - impact / 0.3f));
        }
        else Hide(_boom);
    }
}
