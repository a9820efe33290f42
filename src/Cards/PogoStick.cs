/*
 * Defines a common card whose stats carry no cost: two extra jumps, 30% higher jumps and two extra
 * bullet bounces.
 */
using LanroRex.Art;
using UnityEngine;

namespace LanroRex.Cards;

public class PogoStick : ChaosCard
{
    public static CardInfo Card;

    protected override string GetTitle() => "Pogo Stick";

    protected override string GetDescription() => "Jump more and higher, and your bullets bounce more.";

    protected override GameObject GetCardArt() => CardArt.Template<PogoStickArt>("Pogo Stick art");

    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;

    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.NatureBrown;

    protected override CardInfoStat[] CardStats() => new[]
    {
        Stat("Jumps", "+2", true),
        Stat("Bounces", "+2", true),
        Stat("Jump height", "+30%", true),
    };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
    {
        // numberOfJumps and reflects are flat counts behind the two "+2" lines. jump is a
        // multiplier, so 1.3 gives the "+30%" height.
        statModifiers.numberOfJumps = 2;
        statModifiers.jump = 1.3f;
        gun.reflects = 2;
    }
}
