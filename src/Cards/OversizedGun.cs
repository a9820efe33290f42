/*
 * Defines an uncommon card that raises damage and knockback in exchange for slower firing and
 * reloading. SetupCard sets the gun multipliers behind its four stat lines.
 */
using LanroRex.Art;
using UnityEngine;

namespace LanroRex.Cards;

public class OversizedGun : ChaosCard
{
    public static CardInfo Card;

    protected override string GetTitle() => "Oversized Gun";

    protected override string GetDescription() => "Hits hard and pushes harder, but it's slow to fire and reload.";

    protected override GameObject GetCardArt() => CardArt.Template<OversizedGunArt>("Oversized Gun art");

    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;

    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;

    protected override CardInfoStat[] CardStats() => new[]
    {
        Stat("Damage", "+75%", true),
        Stat("Knockback", "+300%", true),
        Stat("ATKSPD", "-60%"),
        Stat("Reload time", "+50%"),
    };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
    {
        // These read as 1 plus the change shown on the card: 1.75 is "+75%" damage, 4.0 is "+300%"
        // knockback and 1.5 is "+50%" reload time.
        gun.damage = 1.75f;
        gun.knockback = 4.0f;
        gun.attackSpeed = 1.6f;
        gun.reloadTime = 1.5f;
    }
}
