/*
 * Defines a card with no runtime behaviour of its own. SetupCard sets gun damage to 2 and the
 * health multiplier to 0.4, the values behind the +100% damage and -60% HP stats the card lists.
 */
using UnityEngine;

namespace LanroRex.Cards;

/// <summary>Plain stat trade: double damage, 40% of the hit points.</summary>
public class GlassCannon : ChaosCard
{
    public static CardInfo Card;

    protected override string GetTitle() => "Glass Cannon";

    protected override string GetDescription() => "Huge damage, but you break easily.";

    protected override GameObject GetCardArt() =>
        CardArt.Template<Art.GlassCannonArt>("Glass Cannon art");

    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;

    protected override CardThemeColor.CardThemeColorType GetTheme() =>
        CardThemeColor.CardThemeColorType.DestructiveRed;

    protected override CardInfoStat[] CardStats() => new[]
    {
        Stat("Damage", "+100%", true),
        Stat("HP", "-60%", false),
    };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
        CharacterStatModifiers statModifiers)
    {
        gun.damage = 2f;
        statModifiers.health = 0.4f;
    }
}
