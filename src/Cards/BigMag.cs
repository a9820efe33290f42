/*
 * Defines a Common gun card that adds four ammo and lengthens reload time, with both values fixed
 * in SetupCard.
 */
using ModdingUtils.MonoBehaviours;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>
    /// Big Mag: +4 ammo and a longer reload.
    /// </summary>
    public class BigMag : ChaosCard
    {
        public static CardInfo Card;

        protected override string GetTitle() => "Big Mag";
        protected override string GetDescription() =>
            "More bullets, longer reload.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.BigMagArt>("Big Mag art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardThemeColor.CardThemeColorType GetTheme() =>
            CardThemeColor.CardThemeColorType.FirepowerYellow;
        protected override CardInfoStat[] CardStats()
        {
            return new CardInfoStat[]
            {
                Stat("Ammo", "+4", positive: true),
                Stat("Reload time", "+35%", positive: false),
            };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.ammo = 4;
            // The CardStats text is written by hand, so the +35% shown there must be kept in step
            // with this 1.35.
            gun.reloadTime = 1.35f;
        }
    }
}
