/*
 * Defines a Rare card that only sets gun multipliers: much more damage and faster bullets, in
 * exchange for slower firing and reloading.
 */
using LanroRex.Art;
using UnityEngine;

namespace LanroRex.Cards
{
    public class SniperBullets : ChaosCard
    {
        public static CardInfo Card;

        protected override string GetTitle() => "Sniper Bullets";
        protected override string GetDescription() => "Every shot counts.";
        protected override GameObject GetCardArt() => CardArt.Template<SniperBulletsArt>("Sniper Bullets art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;

        protected override CardInfoStat[] CardStats() => new[]
        {
            ChaosCard.Stat("Damage", "+500%", positive: true),
            ChaosCard.Stat("ATKSPD", "-500%", positive: false),
            ChaosCard.Stat("Reload time", "+100%", positive: false),
            ChaosCard.Stat("Bullet speed", "+100%", positive: true)
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
            CharacterStatModifiers statModifiers)
        {
            // 6 is the "+500%" damage stat.
            gun.damage = 6f;
            // attackSpeed 6 is shown as "-500%".
            gun.attackSpeed = 6f;
            // 2 is the "+100%" reload time; projectileSpeed 2 is the "+100%" bullet speed.
            gun.reloadTime = 2f;
            gun.projectileSpeed = 2f;
        }
    }
}
