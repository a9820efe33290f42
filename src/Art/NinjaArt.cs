/*
 * Loops a ninja who slashes an incoming bullet, throwing sparks from the cut, and then dashes
 * forward. Animate derives every piece from the loop time t. The dashed body position feeds the
 * katana, the slash arc and the bullet's end point, so all of them move with the body.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art;

public class NinjaArt : CardArtAnimation
{
    private static readonly Vector2 Home = new Vector2(0.32f, 0.30f);
    private const float PlayerSize = 0.24f;
    private const float KatanaSize = 0.09f;
    private const float BulletIn = 0.55f;
    private const float Swing = 0.5f;
    private const float SwingTime = 0.15f;
    private const float DashAt = 1.2f;
    private const float DashTime = 0.5f;

    private Image _player, _katana, _arc, _bullet;
    private Image[] _sparks;

    protected override float Loop => 2.4f;

    protected override void Build()
    {
        _arc = Piece("slash");
        _player = Piece("player", PlayerColor);
        _katana = Piece("katana");
        _bullet = Piece("bullet", EnemyColor);
        _sparks = new Image[4];
        for (int i = 0; i < _sparks.Length; i++) _sparks[i] = Piece("twinkle", new Color(0.7f, 0.85f, 1f));
    }

    protected override void Animate(float t)
    {
        float dash = 0f;
        // Half a sine wave between 1.2 and 1.7 s pushes the body right by up to 0.42 at t = 1.45
        // and then back home.
        if (t > DashAt && t < DashAt + DashTime) dash = Mathf.Sin(Mathf.PI * (t - DashAt) / DashTime) * 0.42f;
        Vector2 pos = new Vector2(Home.x + dash, Home.y);
        // Stretch follows the dash, so at its peak the body is 1.252 wide and 0.874 tall.
        Place(_player, pos, PlayerSize, 0f, stretchX: 1f + dash * 0.6f, stretchY: 1f - dash * 0.3f);

        float s = Phase(t, Swing, SwingTime);
        // The blade is held at 45 until the swing, then eased to -55 over 0.15 s.
        float angle = t < Swing ? 45f : Mathf.Lerp(45f, -55f, EaseOut(s));
        Vector2 hand = Shift(pos, new Vector2(0.12f, 0f));
        // The blade image sits 0.13 out from the hand along the blade angle. At 45 that is about
        // 0.092 right and 0.092 up.
        Vector2 tip = Shift(hand, (Vector2)(Quaternion.Euler(0f, 0f, angle) * Vector3.right) * 0.13f);
        Place(_katana, tip, KatanaSize, angle);

        float g = Phase(t, Swing, 0.3f);
        // The slash arc shows from 0.5 to 0.8 s, sweeping from 30 to -30 and fading as 1 - g².
        if (g > 0f && g < 1f) Place(_arc, Shift(pos, new Vector2(0.02f, 0f)), 0.55f, Mathf.Lerp(30f, -30f, g), 1f - g * g);
        else Hide(_arc);

        Vector2 bulletFrom = Shift(pos, new Vector2(0.3f, 0.02f));
        if (t < BulletIn)
        {
            float f = t / BulletIn;
            // The bullet moves from x = 1.08 to the cut point over 0.55 s, so it arrives just
            // after the swing starts at 0.5 s.
            Place(_bullet, new Vector2(Mathf.Lerp(1.08f, bulletFrom.x, f), bulletFrom.y), 0.08f, 180f);
        }
        else Hide(_bullet);

        float b = Phase(t, BulletIn, 0.4f);
        for (int i = 0; i < _sparks.Length; i++)
        {
            if (b <= 0f || b >= 1f) { Hide(_sparks[i]); continue; }
            // The four sparks fly out at 30, 120, 210 and 300, spreading to 0.12 while shrinking
            // to nothing.
            Vector2 dir = Quaternion.Euler(0f, 0f, 30f + i * 90f) * Vector3.right;
            Place(_sparks[i], Shift(bulletFrom, dir * 0.12f * EaseOut(b)), 0.1f * (1f - b), b * 180f);
        }
        if (t > BulletIn && t < BulletIn + 0.1f) Shake(0.015f);
    }
}
