/*
 * Animates a dome that springs up around the player at 0.25 s and slows three enemy bullets. Each
 * bullet flies left at FastSpeed until it reaches the dome's edge, then creeps on at SlowSpeed.
 * Both figures and the dome fade out from 2.6 s to the loop's end at 3.2 s.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art;

public class GravityDomeArt : CardArtAnimation
{
    private static readonly Vector2 Player = new Vector2(0.3f, 0.32f);
    private static readonly Vector2 Enemy = new Vector2(0.88f, 0.32f);
    private static readonly Color Purple = new Color(0.6f, 0.4f, 1f);
    private const float PlayerSize = 0.22f;
    private const float DomeSize = 0.62f;
    private const float DomeAt = 0.25f;
    private const float Fade = 2.6f;
    private const float FastSpeed = 1.6f;
    private const float SlowSpeed = 0.06f;
    private static readonly float[] Shots = { 0.6f, 0.9f, 1.2f };
    private static readonly float[] Heights = { 0.05f, -0.03f, 0.1f };

    private Image _player, _enemy, _dome;
    private Image[] _bullets;

    protected override float Loop => 3.2f;

    protected override void Build()
    {
        _player = Piece("player", PlayerColor);
        _enemy = Piece("player", EnemyColor);
        _bullets = new Image[Shots.Length];
        for (var i = 0; i < _bullets.Length; i++) _bullets[i] = Piece("bullet", Color.white);
        _dome = Piece("dome", Purple);
    }

    protected override void Animate(float t)
    {
        var fade = 1f - Phase(t, Fade, Loop - Fade);
        Place(_player, Player, PlayerSize, 0f, fade);
        Place(_enemy, Enemy, PlayerSize, 0f, fade);

        var bloom = Phase(t, DomeAt, 0.3f);
        if (bloom <= 0f) Hide(_dome);
        else
        {
            var size = DomeSize * Spring(bloom) * (1f + 0.02f * Mathf.Sin(t * 6f));
            Place(_dome, Player, size, 0f, 0.6f * fade);
        }

        // 0.31 is half of DomeSize, divided by Aspect in the same way as the bullets' x motion.
        var edge = Player.x + 0.31f / Aspect;
        for (var i = 0; i < _bullets.Length; i++)
        {
            var age = t - Shots[i];
            // Each bullet stays hidden until its time in Shots, and Heights gives it a fixed
            // vertical offset at the same index.
            if (age < 0f) { Hide(_bullets[i]); continue; }

            var inDome = Enemy.x - 0.08f;
            // timeInDome is the travel time from the start x, inDome, to the dome edge at
            // FastSpeed.
            var timeInDome = (inDome - edge) * Aspect / FastSpeed;
            var x = age < timeInDome
                ? inDome - age * FastSpeed / Aspect
                : edge - (age - timeInDome) * SlowSpeed / Aspect;
            // Once inside, a bullet is tinted 60% toward purple and its last Place value drops
            // from 2 to 1.
            var inside = age >= timeInDome;

            Tint(_bullets[i], inside ? Color.Lerp(Color.white, Purple, 0.6f) : Color.white);
            Place(_bullets[i], new Vector2(x, Player.y + Heights[i]), 0.06f, 180f, fade, inside ? 1f : 2f);
        }
    }
}
