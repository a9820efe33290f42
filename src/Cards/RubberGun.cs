/*
 * Defines the Common Rubber Gun card, whose SetupCard gives the gun three bounces, 1.3 times
 * projectile speed and 0.6 times damage, matching the +3, +30% and -40% stat lines.
 */
using UnityEngine;
using UnboundLib;
using UnboundLib.Cards;
using LanroRex.Art;

namespace LanroRex.Cards;

public class RubberGun : ChaosCard
{
    public static CardInfo Card;
    protected override string GetTitle() => "Rubber Gun";
    protected override string GetDescription() => "Bouncy, fast, harmless-ish bullets.";
    protected override GameObject GetCardArt() => CardArt.Template<RubberGunArt>("Rubber Gun art");
    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;
    protected override CardInfoStat[] CardStats() => new CardInfoStat[]
    {
        Stat("Bounces","+3"),
        Stat("Bullet speed","+30%"),
        Stat("Damage","-40%",false),
    };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
    {
        // The stat lines are literal strings, so changing a value here also needs the matching
        // line above changed.
        gun.reflects = 3;
        gun.projectileSpeed = 1.3f;
        gun.damage = 0.6f;
    }
}
