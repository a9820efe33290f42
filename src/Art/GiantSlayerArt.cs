/*
 * Animates a small shooter firing four shots at a large enemy whose health bar drops a quarter per
 * hit, turns red at the last quarter, and refills after 3.0 s so the loop ends on a full bar. The
 * hit count and the time since the latest hit are both worked out from t alone.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art;

public class GiantSlayerArt : CardArtAnimation
{
    private static readonly Vector2 Shooter = new Vector2(0.14f, 0.2f);
    private static readonly Vector2 Giant = new Vector2(0.66f, 0.42f);
    private static readonly Color Green = new Color(0.35f, 0.9f, 0.4f);
    private static readonly Color Red = new Color(0.9f, 0.25f, 0.25f);
    private const float ShooterSize = 0.16f;
    private const float GiantSize = 0.6f;
    private const float Every = 0.7f;
    private const float Flight = 0.35f;
    private const int Shots = 4;

    private Image _shooter, _giant, _bullet, _barBack, _bar, _chunk;

    protected override float Loop => 3.4f;

    protected override void Build()
    {
        _giant = Piece("player", EnemyColor);
        _shooter = Piece("player", PlayerColor);
        _bullet = Piece("bullet", PlayerColor);
        _barBack = Piece("square", new Color(0.15f, 0.15f, 0.18f));
        _chunk = Piece("square", Color.white);
        _bar = Piece("square", Green);
    }

    protected override void Animate(float t)
    {
        Place(_shooter, Shooter, ShooterSize);

        // shot is the number of hits landed, capped at 4; t = 0.2 gives floor(−0.21) + 1 = 0, and
        // t = 1.1 gives floor(1.07) + 1 = 2.
        var shot = Mathf.Min(Shots, Mathf.FloorToInt((t - Flight) / Every) + 1);
        var since = t - (shot - 1) * Every - Flight;
        var full = t > 2.8f;
        // The flinch decays over 0.2 s after each hit and needs at least one hit.
        var flinch = since >= 0f && since < 0.2f && shot > 0 ? 1f - since / 0.2f : 0f;
        // During a flinch the last two values shrink one axis and stretch the other by up to 4%.
        Place(_giant, Giant + new Vector2(0.01f * flinch, 0f), GiantSize, 0f, 1f, 1f - 0.04f * flinch, 1f + 0.04f * flinch);

        // a shot every 0.7s, flying for 0.35s of it
        var age = t % Every;
        // No bullet is drawn after t = 2.8, while the bar refills.
        if (!full && age < Flight)
        {
            var from = Shooter + new Vector2(0.06f, 0.02f);
            var to = Giant - new Vector2(0.17f, 0.08f);
            Place(_bullet, Vector2.Lerp(from, to, age / Flight), 0.06f, 15f);
        }
        else Hide(_bullet);

        // the bar empties one shot at a time and refills fast at the end so the loop resets on a full bar
        var hp = full ? Mathf.Lerp(0f, 1f, Phase(t, 3.0f, Flight)) : 1f - 0.25f * Mathf.Max(0, shot);
        // drain is the bar's value before the latest hit, used to place the flying chunk.
        var drain = hp + 0.25f;

        var bar = Giant + new Vector2(0f, 0.3f + 0.07f);
        var w = 0.5f / Aspect;
        PlaceBox(_barBack, bar, new Vector2(0.5f, 0.055f));
        // Centring at the left end plus w·hp/2 keeps the bar's left edge fixed as it shortens.
        PlaceBox(_bar, new Vector2(bar.x - w / 2f + w * hp / 2f, bar.y), new Vector2(0.5f * hp, 0.055f));
        Tint(_bar, hp <= 0.25f ? Red : Green);

        if (!full && shot > 0 && since < 0.4f)
        {
            // The chunk sits midway between the new and old values, for example 0.625 when a hit
            // takes 0.75 to 0.5, and fades over 0.4 s.
            var mid = (hp + Mathf.Min(1f, drain)) / 2f;
            PlaceBox(_chunk, new Vector2(bar.x - w / 2f + w * mid, bar.y), new Vector2(0.125f, 0.055f), 0f, 1f - since / 0.4f);
        }
        else Hide(_chunk);
    }
}
