/*
 * Defines a Common card whose SetupCard only changes gun stats: lower damage, more ammo and slower
 * reload. The lucky-shot chance, damage multiplier and scale are public constants that nothing in
 * this file reads.
 */
using LanroRex.Art;
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards
{
    public class RussianRoulette : ChaosCard
    {
        public static CardInfo Card;
        /// <summary>
        /// 0.15 is the "15%" lucky-shot chance shown in the stats.
        /// </summary>
        public const float LuckyChance = 0.15f;
        public const float LuckyMultiplier = 4f;
        public const float LuckyScale = 2f;

        protected override string GetTitle() => "Russian Roulette";
        protected override string GetDescription() => "Feeling lucky? Big red bullets hit x4.";
        protected override GameObject GetCardArt() => CardArt.Template<RussianRouletteArt>("Russian Roulette art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;

        protected override CardInfoStat[] CardStats() => new[]
        {
            ChaosCard.Stat("Damage", "-20%", positive: false),
            ChaosCard.Stat("Lucky shot", "15%", positive: true),
            ChaosCard.Stat("Lucky dmg", "x4", positive: true),
            ChaosCard.Stat("Ammo", "+3", positive: true),
            ChaosCard.Stat("Reload time", "+30%", positive: false)
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
            CharacterStatModifiers statModifiers)
        {
            // 0.8 is the "-20%" damage stat.
            gun.damage = 0.8f;
            // Adds the "+3" ammo from the stats.
            gun.ammo = 3;
            // A multiplier of 1.3 is the "+30%" reload time.
            gun.reloadTime = 1.3f;
        }
    }
}
