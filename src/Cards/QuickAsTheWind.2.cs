/*
 * Defines the Quick as the Wind card, whose setup trades damage for a faster fire rate.
 */
using UnityEngine;

namespace LanroRex.Cards
{
    public class QuickAsTheWind : ChaosCard
    {
        public static CardInfo Card;
        protected override string GetTitle() => "Quick as the Wind";
        protected override string GetDescription() => "Lighter shots, a lot more of them.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.QuickAsTheWindArt>("Quick as the Wind art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.ColdBlue;
        protected override CardInfoStat[] CardStats() => new[] {
            Stat("ATKSPD", "+75%", true), Stat("Damage", "-35%", false) };
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // 0.571428573 is 1/1.75, matching the +75% ATKSPD shown, and 0.65 matches the -35%
            // damage; going by the stat lines, a smaller attackSpeed multiplier means faster fire.
            gun.attackSpeed = 0.571428573f;
            gun.damage = 0.65f;
        }
    }
}
