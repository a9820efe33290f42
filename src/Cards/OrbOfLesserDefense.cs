/*
 * Defines a common card that grants one extra block, 25% more movement speed and a 50% longer
 * block cooldown. SetupCard writes the multipliers that its three stat lines describe.
 */
using LanroRex.Art;
using UnityEngine;

namespace LanroRex.Cards;

public class OrbOfLesserDefense : ChaosCard
{
    public static CardInfo Card;

    protected override string GetTitle() => "Orb of Lesser Defense";

    protected override string GetDescription() => "Every block happens twice, but it comes back slower.";

    protected override GameObject GetCardArt() => CardArt.Template<OrbOfLesserDefenseArt>("Orb of Lesser Defense art");

    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;

    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.MagicPink;

    protected override CardInfoStat[] CardStats() => new[]
    {
        Stat("Block", "+1", true),
        Stat("Speed", "+25%", true),
        Stat("Block CD", "+50%"),
    };

    /// <summary>
    /// The values map straight onto the stat lines: additionalBlocks 1 is the "+1" block,
    /// cdMultiplier 1.5 the "+50%" cooldown and movementSpeed 1.25 the "+25%" speed.
    /// </summary>
    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
    {
        block.additionalBlocks = 1;
        block.cdMultiplier = 1.5f;
        statModifiers.movementSpeed = 1.25f;
    }
}
