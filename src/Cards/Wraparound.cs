/*
 * Gives the card's bullets a WrapBullet component. The first time such a bullet crosses the map
 * edge, it is moved just inside the opposite edge, its hit ray is restarted, its trails are
 * cleared and a ring flashes at both points.
 */
using System.Collections;
using LanroRex.Art;
using UnityEngine;
using UnboundLib.Cards;

namespace LanroRex.Cards;

// Bullets that go off the map come back around from the opposite side, once.
public class Wraparound : ChaosCard
{
    public static CardInfo Card;

    /// <summary>
    /// How far inside the opposite edge a wrapped bullet lands. Example: with a half-width of 20, a
    /// bullet at x = 20.5 reappears at x = -19.7.
    /// </summary>
    public const float Inset = 0.3f;

    protected override string GetTitle() => "Wraparound";
    protected override string GetDescription() => "Bullets that leave the map come back from the opposite side, once.";
    protected override GameObject GetCardArt() => CardArt.Template<WraparoundArt>("Wraparound art");
    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.TechWhite;
    protected override CardInfoStat[] CardStats() => new[]
    {
        Stat("Map edges", "Wrap"),
        Stat("Bullet speed", "+40%"),
        Stat("Damage", "+50%"),
        Stat("Reload time", "-15%"),
    };

    /// <summary>
    /// These multipliers match the listed stats: 1.4 is +40% speed, 1.5 is +50% damage and 0.85 is
    /// -15% reload time.
    /// </summary>
    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
        CharacterStatModifiers statModifiers)
    {
        gun.projectileSpeed = 1.4f;
        gun.damage = 1.5f;
        gun.reloadTime = 0.85f;
    }

    internal static void OnShot(Player player, GameObject bullet)
    {
        // The component check stops repeated calls for one bullet from adding a second WrapBullet.
        if (Count(player, Card) > 0 && bullet.GetComponent<WrapBullet>() == null)
        {
            bullet.AddComponent<WrapBullet>();
        }
    }
}

public class WrapBullet : MonoBehaviour
{
    private RayCastTrail _trail;
    private Vector2 _half;
    /// <summary>
    /// Set by the first wrap. After that the bullet leaves the map normally.
    /// </summary>
    private bool _used;

    private void Start()
    {
        _trail = GetComponent<RayCastTrail>();
        _half = WeatherMono.MapSize() / 2f;
    }

    // LateUpdate runs after everything else that might move the bullet this
    // frame, so the wrap doesn't fight the normal movement.
    private void LateUpdate()
    {
        if (_used)
        {
            return;
        }
        Vector3 pos = transform.position;
        Vector3 wrapped = pos;
        // Each axis is checked separately, so a bullet leaving through a corner wraps on both axes
        // at once.
        if (pos.x > _half.x)
        {
            wrapped.x = -_half.x + Wraparound.Inset;
        }
        else if (pos.x < -_half.x)
        {
            wrapped.x = _half.x - Wraparound.Inset;
        }
        if (pos.y > _half.y)
        {
            wrapped.y = -_half.y + Wraparound.Inset;
        }
        else if (pos.y < -_half.y)
        {
            wrapped.y = _half.y - Wraparound.Inset;
        }
        if (wrapped == pos)
        {
            return;
        }
        _used = true;
        Flash(pos);
        transform.position = wrapped;
        // Restart the hit ray from where the bullet is now.
        if (_trail != null)
        {
            _trail.MoveRay();
        }
        // Trails would otherwise streak across the whole map.
        foreach (TrailRenderer trail in GetComponentsInChildren<TrailRenderer>())
        {
            trail.Clear();
        }
        foreach (ParticleSystem particles in GetComponentsInChildren<ParticleSystem>())
        {
            // Only world-space particle trails are cleared, because they stay where they were
            // emitted. Local-space ones move with the bullet.
            if (particles.main.simulationSpace == ParticleSystemSimulationSpace.World && particles.trails.enabled)
            {
                particles.Clear(false);
            }
        }
        Flash(wrapped);
    }

    // A ring flares briefly at the exit and at the entry point.
    private static void Flash(Vector3 at)
    {
        SpriteRenderer ring = Sprites.Create("Wraparound ripple", Sprites.Ring, at, 0.3f,
            new Color(0.85f, 0.95f, 1f, 0.9f), 50);
        // Runs on the plugin instance rather than the bullet, so the ring keeps animating after
        // the bullet is destroyed.
        LanroRex.Instance.StartCoroutine(Grow(ring));
    }

    private static IEnumerator Grow(SpriteRenderer ring)
    {
        // Over 0.3 s the ring grows from 0.3 to 2 while its alpha falls from 0.9 to zero. At t =
        // 0.15 it has scale 1.15 and alpha 0.45.
        for (float t = 0f; t < 0.3f && ring != null; t += Time.deltaTime)
        {
            float a = t / 0.3f;
            ring.transform.localScale = Vector3.one * Mathf.Lerp(0.3f, 2f, a);
            ring.color = new Color(0.85f, 0.95f, 1f, 0.9f * (1f - a));
            yield return null;
        }
        if (ring != null)
        {
            Destroy(ring.gameObject);
        }
    }
}
