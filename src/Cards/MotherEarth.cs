/*
 * Defines the Mother Earth card and the formulas that turn a damage-per-second estimate into
 * boulder size, blast radius and blast damage. Adding the card attaches a MotherEarthMono, which
 * holds the hold, pull, carry and throw logic. Of decides whether that component may act,
 * returning null while certain other weapon cards are held. OnPointStart resets every carrier and
 * destroys boulders still in flight when a point begins.
 */
using System.Collections;
using LanroRex.Art;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;

namespace LanroRex.Cards;

public class MotherEarth : ChaosCard
{
    public static CardInfo Card;

    public static readonly Color Dirt = new Color(0.5f, 0.36f, 0.22f);

    /// <summary>
    /// Seconds fire must be held before the pull begins, so short taps still shoot normally.
    /// </summary>
    public const float HoldBeforePull = 0.2f;

    public const float PullTime = 1f;

    /// <summary>
    /// Seconds after a throw before a new pull can start.
    /// </summary>
    public const float Cooldown = 5f;

    /// <summary>
    /// Blast damage is DPS times this factor, the card's "300% DPS".
    /// </summary>
    public const float BlastDps = 3f;

    public const float MaxDamage = 30000f;

    public const float ThrowSpeed = 1.25f;

    public const float BaseRadius = 4f;

    public const float MinRadius = 4f;

    public const float MaxRadius = 8f;

    public const float BaseSize = 1.4f;

    public const float MinSize = 1f;

    public const float MaxSize = 3f;

    public const float MaxFlight = 3f;

    protected override string GetTitle() => "Mother Earth";

    protected override string GetDescription()
        => "Hold fire to tear a boulder out of the floor (1s, rooted), release to throw it. More DPS, bigger boulder.";

    protected override GameObject GetCardArt() => CardArt.Template<MotherEarthArt>("Mother Earth art");

    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;

    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.NatureBrown;

    protected override CardInfoStat[] CardStats() => new CardInfoStat[]
    {
		Stat("HP", "+40%"),
        Stat("Damage", "+40%"),
        Stat("Bullet speed", "+20%"),
        Stat("Hold 1s", "Boulder"),
        Stat("Boulder", "300% DPS"),
        Stat("Cooldown", "5s", false),
    };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
    {
        statModifiers.health = 1.4f;
        gun.damage = 1.4f;
        gun.projectileSpeed = 1.2f;
    }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // GetOrAddComponent keeps one component per player however many copies are added.
        player.gameObject.GetOrAddComponent<MotherEarthMono>();
    }

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // The component is destroyed only when at most one copy is counted, so removing one of
        // several copies leaves the mechanic in place.
        if (ChaosCard.Count(player, Card) <= 1)
        {
            Object.Destroy(player.GetComponent<MotherEarthMono>());
        }
    }

    // radius r -> DPS d = 70 (r/4)^2.
    public static float RadiusFor(float dps)
        => Mathf.Clamp(BaseRadius * Mathf.Sqrt(Mathf.Max(0f, dps) / 70f), MinRadius, MaxRadius);

    /// <summary>
    /// Example: DPS 100 gives 300 damage. The 30000 cap is reached at DPS 10000.
    /// </summary>
    public static float DamageFor(float dps)
        => Mathf.Min(dps * BlastDps, MaxDamage);

    /// <summary>
    /// Same square-root curve as the radius. Example: DPS 70 gives size 1.4 and DPS 280 gives 2.8.
    /// DPS 35 gives 0.99, clamped to 1, and anything above about 321 is clamped to 3.
    /// </summary>
    public static float SizeFor(float dps)
        => Mathf.Clamp(BaseSize * Mathf.Sqrt(Mathf.Max(0f, dps) / 70f), MinSize, MaxSize);

    /// <summary>
    /// Returns null for a missing player or one holding Ninja, Kamehameha or Flamethrower. Input
    /// handling and the trigger patch then treat the boulder as unavailable and the gun fires
    /// normally.
    /// </summary>
    internal static MotherEarthMono Of(Player player)
    {
        if (player == null
            || ChaosCard.Count(player, Ninja.Card) > 0
            || ChaosCard.Count(player, Kamehameha.Card) > 0
            || ChaosCard.Count(player, Flamethrower.Card) > 0)
        {
            return null;
        }
        return player.GetComponent<MotherEarthMono>();
    }

    /// <summary>
    /// Coroutine for the game mode's point-start hook that does all its work at once and yields
    /// nothing.
    /// </summary>
    internal static IEnumerator OnPointStart(IGameModeHandler gm)
    {
        foreach (MotherEarthMono carrier in Object.FindObjectsOfType<MotherEarthMono>())
        {
            carrier.ResetAll();
        }
        MotherEarthMono.ClearFlying();
        yield break;
    }
}
