/*
 * Defines a firepower card with higher fire rate, ammo and projectile count, paid for with damage,
 * reload time and bullet speed.
 */
using UnboundLib.Cards;
using UnityEngine;

namespace LanroRex.Cards
{
    public class SprayAndPray : ChaosCard
    {
        public static CardInfo Card;

        protected override string GetTitle() => "Spray and Pray";
        protected override string GetDescription() => "Bullets everywhere. Some of them will hit.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.SprayAndPrayArt>("Spray and Pray art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;
        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("ATKSPD", "+100%", true),
            Stat("Ammo", "+8", true),
            Stat("Bullet", "+1", true),
            Stat("Damage", "-40%", false),
            Stat("Reload time", "+40%", false),
            Stat("Bullet speed", "-20%", false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // Each value pairs with a stat line on the card: 0.5 attack-speed value for +100%, +8
            // ammo, +1 bullet, 1.4 reload for +40%, 0.6 damage for -40%, 0.8 bullet speed for
            // -20%.
            gun.attackSpeed = 0.5f;
            gun.ammo = 8;
            gun.numberOfProjectiles = 1;
            gun.reloadTime = 1.4f;
            gun.damage = 0.6f;
            // Spread is also set, though the card shows no line for it.
            gun.spread = 0.2f;
            gun.projectileSpeed = 0.8f;
        }
    }
}
