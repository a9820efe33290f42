/*
 * A rare card that makes the gun fire slow, heavy, fast shots by setting four fields on the card's
 * Gun.
 */
using UnityEngine;

namespace LanroRex.Cards
{
    public class SniperBullets : ChaosCard
    {
        public static CardInfo Card;

        protected override string GetTitle() => "Sniper Bullets";
        protected override string GetDescription() => "Every shot counts.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.SniperBulletsArt>("Sniper Bullets art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Damage", "+500%", true),
            Stat("ATKSPD", "-500%", false),
            Stat("Reload time", "+100%", false),
            Stat("Bullet speed", "+100%", true),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // The stat lines above are fixed display strings and are not computed from these
            // values, so both must be changed together.
            gun.damage = 6f;
            gun.attackSpeed = 6f;
            gun.reloadTime = 2f;
            gun.projectileSpeed = 2f;
        }
    }
}
