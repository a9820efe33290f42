/*
 * Defines an uncommon movement card: two extra jumps, 50% faster running and 25% higher jumps,
 * paid for with 20% less health.
 */
using LanroRex.Art;
using UnityEngine;

namespace LanroRex.Cards;

public class Parkour : ChaosCard
{
    public static CardInfo Card;

    protected override string GetTitle() => "Parkour!";

    protected override string GetDescription() => "Run faster, jump higher and more often, but you're more fragile.";

    protected override GameObject GetCardArt() => CardArt.Template<ParkourArt>("Parkour art");

    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;

    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.NatureBrown;

    protected override CardInfoStat[] CardStats() => new[]
    {
        Stat("Jumps", "+2", true),
        Stat("Speed", "+50%", true),
        Stat("Jump height", "+25%", true),
        Stat("HP", "-20%"),
    };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
    {
        // numberOfJumps is a flat count matching the "+2" line. movementSpeed, jump and health are
        // multipliers, so 1.5 is "+50%", 1.25 is "+25%" and 0.8 is "-20%".
        statModifiers.numberOfJumps = 2;
        statModifiers.movementSpeed = 1.5f;
        statModifiers.jump = 1.25f;
        statModifiers.health = 0.8f;
    }
}
