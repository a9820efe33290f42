/*
 * Defines a common card that trades 20% of damage and 20% of health for faster firing and 60%
 * faster bullets. SetupCard holds the multipliers behind each stat line.
 */
using LanroRex.Art;
using UnityEngine;

namespace LanroRex.Cards;

public class Overclock : ChaosCard
{
    public static CardInfo Card;

    protected override string GetTitle() => "Overclock";

    protected override string GetDescription() => "Faster shots and faster bullets, but you break easier.";

    protected override GameObject GetCardArt() => CardArt.Template<OverclockArt>("Overclock art");

    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;

    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;

    protected override CardInfoStat[] CardStats() => new[]
    {
        Stat("ATKSPD", "+60%", true),
        Stat("Bullet speed", "+60%", true),
        Stat("Damage", "-20%"),
        Stat("HP", "-20%"),
    };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
    {
        // 0.625 is 1 / 1.6, the reciprocal of the "+60%" attack speed on the card. The other
        // values are direct multipliers, so 1.6 is "+60%" and 0.8 is "-20%".
        gun.attackSpeed = 0.625f;
        gun.projectileSpeed = 1.6f;
        gun.damage = 0.8f;
        statModifiers.health = 0.8f;
    }
}
