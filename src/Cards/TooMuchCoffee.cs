/*
 * Defines a common card that multiplies move speed by 1.75 and health by 0.75. These values match
 * the +75% speed and -25% HP lines.
 */
using LanroRex.Art;
using Photon.Pun;
using UnboundLib;

namespace LanroRex.Cards
{
    public class TooMuchCoffee : ChaosCard
    {
        public static CardInfo Card;

        protected override string GetTitle()
        {
            return "Too Much Coffee";
        }

        protected override string GetDescription()
        {
            return "Much faster, but more fragile.";
        }

        protected override UnityEngine.GameObject GetCardArt()
        {
            return CardArt.Template<TooMuchCoffeeArt>("Too Much Coffee art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Common;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.NatureBrown;
        }

        protected override CardInfoStat[] CardStats()
        {
            return new[]
            {
                Stat("Speed", "+75%", true),
                Stat("HP", "-25%", false)
            };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // The values are multipliers, so 1.75 gives +75% and 0.75 gives -25%.
            statModifiers.movementSpeed = 1.75f;
            statModifiers.health = 0.75f;
        }
    }
}
