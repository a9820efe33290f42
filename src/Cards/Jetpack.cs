/*
 * Card that grants flight by attaching one JetpackMono to the player. The public constants are
 * tuning values, with Fuel matching the one second of flight shown as a stat. The card itself also
 * raises bullet speed and damage.
 */
using LanroRex.Art;
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards;

/// <summary>
/// Jump (hold) in the air to fly, on a one-second fuel tank that refills on landing.
/// </summary>
public class Jetpack : ChaosCard
{
    public static CardInfo Card;

    public const float Fuel = 1f;
    public const float JumpHold = 0.2f;
    public const float FlyVsJump = 0.5f;
    public const float MinFlySpeed = 16f;

    public const float ThrustPerSecond = 5f;

    protected override string GetTitle() => "Jetpack";
    protected override string GetDescription() =>
        "Hold jump in the air to fly. The fuel refills when you land.";
    protected override GameObject GetCardArt() => CardArt.Template<JetpackArt>("Jetpack art");
    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.TechWhite;
    protected override CardInfoStat[] CardStats() => new[]
    {
        Stat("Flight", "1s", positive: true),
        Stat("Bullet speed", "+60%", positive: true),
        Stat("Damage", "+10%", positive: true),
    };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
    {
        // 1.6 and 1.1 correspond to the +60% and +10% stats listed on the card.
        gun.projectileSpeed = 1.6f;
        gun.damage = 1.1f;
    }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // GetOrAdd keeps a single component however many copies are taken.
        player.gameObject.GetOrAddComponent<JetpackMono>();
    }

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // The component stays while Count reports more than one copy, so giving up one of several
        // copies keeps flight.
        if (Count(player, Card) <= 1)
        {
            Object.Destroy(player.GetComponent<JetpackMono>());
        }
    }
}
