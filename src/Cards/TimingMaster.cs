/*
 * Defines a common card that trades health for block and reload timing. It sets the block cooldown
 * multiplier to 0.6, the reload time multiplier to 0.8 and the health multiplier to 0.7. These
 * values match the -40%, -20% and -30% shown on the card.
 */
using Photon.Pun;
using UnboundLib;
using LanroRex.Art;

namespace LanroRex.Cards
{
    /// <summary>
    /// Timing Master: block more, reload faster. Don't miss your timing!
    /// </summary>
    public class TimingMaster : ChaosCard
    {
        public static CardInfo Card;

        protected override string GetTitle()
        {
            return "Timing Master";
        }

        protected override string GetDescription()
        {
            // The string is interpolated but has no placeholders, so it is fixed text.
            return $"Block more, reload faster. Don't miss your timing.";
        }

        protected override UnityEngine.GameObject GetCardArt()
        {
            return CardArt.Template<TimingMasterArt>("Timing Master art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Common;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.DefensiveBlue;
        }

        protected override CardInfoStat[] CardStats()
        {
            return new[]
            {
                Stat("Block CD", "-40%", true),
                Stat("Reload time", "-20%", true),
                Stat("HP", "-30%", false)
            };
        }

        /// <summary>
        /// This SetupCard overload also receives the Block, which holds cdMultiplier.
        /// </summary>
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            block.cdMultiplier = 0.6f;
            gun.reloadTime = 0.8f;
            statModifiers.health = 0.7f;
        }
    }
}
