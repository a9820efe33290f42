/*
 * Trades damage for fire rate through two gun multipliers set in SetupCard. The card has no hooks
 * and no per-hit logic.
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

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("ATKSPD", "+75%", true),
            Stat("Damage", "-35%", false),
        };

        // Weights in gun code are multipliers: smaller means more bullets per second.
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // 1 / 1.75 ≈ 0.571, which gives 1.75 times as many shots and is the +75% shown. The
            // 0.65 below is the -35% damage.
            gun.attackSpeed = 1f / 1.75f;
            gun.damage = 0.65f;
        }
    }
}
