/*
 * Animates a looping card scene in which a player sprays a stream of fire puffs at an enemy, who
 * flickers orange while flame licks rise over him. Build gets one Image per sprite from Piece, and
 * Animate receives the loop time t and places, tints or hides every sprite from t alone, so any t
 * always yields the same frame. The puffs are staggered copies of one life cycle, and the licks
 * run only inside the hit window.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art;

public class FlamethrowerArt : CardArtAnimation
{
    private static readonly Vector2 Me = new Vector2(0.18f, 0.32f);
    private static readonly Vector2 Enemy = new Vector2(0.8f, 0.32f);

    private const int Puffs = 14;
    private const int Licks = 5;
    private const float SprayFrom = 0.3f;
    private const float SprayTime = 1.4f;
    private const float PuffLife = 0.45f;
    private const float BurnTime = 1.3f;
    private const float Floor = 0.2f;

    private Image _ground, _player, _enemy, _gun;
    private Image[] _puffs, _licks;

    protected override float Loop => 3.4f;

    protected override void Build()
    {
        _ground = Piece("ground");
        _enemy = Piece("player", EnemyColor);
        _player = Piece("player", PlayerColor);
        _gun = Piece("flamethrower");
        _licks = new Image[Licks];
        for (var i = 0; i < Licks; i++) _licks[i] = Piece("flame");
        _puffs = new Image[Puffs];
        for (var i = 0; i < Puffs; i++) _puffs[i] = Piece("smoke");
    }

    protected override void Animate(float t)
    {
        PlaceBox(_ground, new Vector2(0.5f, Floor / 2f), new Vector2(Aspect * 1.1f, Floor), 0f, 1f);
        Place(_player, Me, 0.22f);
        var mouth = Shift(Me, new Vector2(0.2f, -0.01f));
        Place(_gun, Shift(Me, new Vector2(0.09f, -0.02f)), 0.07f);

        // Spraying runs from 0.3 to 1.7 (SprayTime plus a 0.3 tail) and only drives the enemy's
        // jitter below.
        var spraying = t >= SprayFrom && t < SprayTime + 0.3f;
        for (var i = 0; i < Puffs; i++)
        {
            // each puff drifts out over its own life, so the stream is always full
            var age = (t - SprayFrom + i * PuffLife / Puffs) % PuffLife;
            // made is when this puff began its current life; for example, at t = 0.3 puff 7 has
            // age 7 × 0.45 / 14 = 0.225, so made = 0.075 is before SprayFrom and it stays hidden,
            // which lets the stream fill in rather than appear at once.
            var made = t - age;
            if (t < SprayFrom || made < SprayFrom || made > SprayTime + 0.3f) { Hide(_puffs[i]); continue; }

            // k is the puff's life fraction from 0 to 1, and it drives position, size, colour and
            // fade.
            var k = age / PuffLife;
            // Each puff keeps a fixed sideways spread from Hash(i), growing with k; for Hash in
            // 0..1 that reaches ±0.09 at the end.
            var drift = (Hash(i) - 0.5f) * 0.18f * k;
            var pos = Vector2.Lerp(mouth, Shift(Enemy, new Vector2(-0.02f, drift)), k);
            // it is yellow-hot at first and only goes dark as it burns out
            var heat = k < 0.35f
                ? Color.Lerp(new Color(1f, 0.95f, 0.55f), new Color(1f, 0.55f, 0.1f), k / 0.35f)
                : Color.Lerp(new Color(1f, 0.55f, 0.10f), new Color(0.75f, 0.15f, 0.05f), (k - 0.35f) / 0.65f);
            Tint(_puffs[i], heat);
            // The last value stays at 0.85 while k ≤ 0.3 and then falls to about 0.26 at k = 1.
            Place(_puffs[i], pos, Mathf.Lerp(0.05f, 0.17f, k), 0f, 0.85f * Mathf.Clamp01(BurnTime - k));
        }

        // the hit: several licks creep up over the body
        const float Hit = 0.5f;
        const float All = 3.0f;
        var hit = t >= Hit && t < All;
        var scorch = hit ? 0.5f + 0.5f * Mathf.Sin(t * 30f) : 0f;
        // scorch pulses between 0 and 1 with sin(30t), tinting the enemy at most 35% of the way
        // toward orange.
        Tint(_enemy, Color.Lerp(EnemyColor, new Color(1f, 0.5f, 0.2f), 0.35f * scorch));
        Place(_enemy, Shift(Enemy, new Vector2(spraying ? 0.006f * Mathf.Sin(t * 50f) : 0f, 0f)), 0.22f);
        for (var i = 0; i < Licks; i++)
        {
            if (!hit) { Hide(_licks[i]); continue; }
            // Each lick repeats 2.2 times a second, offset by Hash(i + 10); as age goes from 0 to
            // 1 it rises 0.16, grows and shrinks with sin(age·π), and fades as 1 − age².
            var age = (t * 2.2f + Hash(i + 10)) % 1f;
            var pos = Shift(Enemy, new Vector2((Hash(i + 20) - 0.5f) * 0.16f, -0.05f + 0.16f * age));
            Tint(_licks[i], new Color(1f, Mathf.Lerp(0.9f, 0.4f, age), Mathf.Lerp(0.5f, 0.1f, age)));
            Place(_licks[i], pos, 0.08f * Mathf.Sin(age * Mathf.PI), 180f, 1f - age * age);
        }
    }
}
