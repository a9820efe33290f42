/*
 * Defines a card that shrinks the player and turns the size they lose into a damage multiplier.
 * SetupCard applies fixed stat multipliers, OnAddCard asks Combos to merge soon, and DamageFor
 * turns the player's current size into the multiplier.
 */
using LanroRex.Art;
using LanroRex.Effects;
using UnityEngine;

namespace LanroRex.Cards;

public class MightySmall : ChaosCard
{
    public static CardInfo Card;

    /// <summary>
    /// Also the size factor SetupCard writes into the stats, so a single copy gives 15% size lost.
    /// </summary>
    public const float SizeMultiplier = 0.85f;

    /// <summary>
    /// Each unit of size lost adds this many units of damage multiplier, so 1% smaller means +3%
    /// damage.
    /// </summary>
    public const float DamagePerSize = 3f;

    protected override string GetTitle() => "Mighty Small";

    protected override string GetDescription()
        => "Small but deadly: +3% damage per 1% of size you lose.\n<color=#FFD24A>Combo with Giant Slayer</color>";

    protected override GameObject GetCardArt() => CardArt.Template<MightySmallArt>("Mighty Small art");

    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;

    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;

    protected override CardInfoStat[] CardStats() => new CardInfoStat[]
    {
        Stat("Damage", "+45%"),
        Stat("Speed", "+20%"),
        Stat("Bullet speed", "+25%"),
        Stat("Size", "-15%"),
        Stat("HP", "-35%", false),
    };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
    {
        statModifiers.sizeMultiplier = MightySmall.SizeMultiplier;
        statModifiers.movementSpeed = 1.2f;
        gun.projectileSpeed = 1.25f;
        statModifiers.health = 0.65f;
    }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        Combos.MergeSoon(player);
    }

    internal static float DamageFor(Player player)
    {
        // A player holding neither this card nor David gets the neutral multiplier 1, whatever
        // their size.
        if (ChaosCard.Count(player, Card) == 0 && ChaosCard.Count(player, David.Card) == 0)
        {
            return 1f;
        }
        float size = player.data.stats.sizeMultiplier;
        // The MinSize floor is applied only when it is positive, so a size that Guardrails cannot
        // reach cannot count as lost.
        if (Guardrails.MinSize > 0f)
        {
            size = Mathf.Max(size, Guardrails.MinSize);
        }
        // Clamp01 keeps a grown player at zero loss and caps loss at 1. Example: size 0.85 gives
        // lost 0.15 and 1 + 0.15 * 3 = 1.45, the card's +45%; size 1.3 gives lost 0 and multiplier
        // 1.
        float lost = Mathf.Clamp01(1f - size);
        return 1f + lost * DamagePerSize;
    }
}
