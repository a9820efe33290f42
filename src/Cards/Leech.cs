/*
 * Defines a common card that gives 50% lifesteal and 10% more damage, set purely through stat
 * modifiers with no extra behaviour.
 */
using UnityEngine;
using ModdingUtils.RoundsEffects;

namespace LanroRex.Cards
{
    /// <summary>
    /// * Deal 10% more damage
    /// * 50% lifesteal
    /// </summary>
    public class Leech : ChaosCard
    {
        public static CardInfo Card;

        protected override string GetTitle()
        {
            return "Leech";
        }

        protected override string GetDescription()
        {
            return "Your hits heal you.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<Art.LeechArt>("Leech art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Common;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.PoisonGreen;
        }

        protected override CardInfoStat[] CardStats()
        {
            return new CardInfoStat[]
            {
                Stat("Lifesteal", "+50%"),
                Stat("Damage", "+10%"),
            };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // Stat modifier values matching the card's lines: 0.5 lifesteal for "+50%", and 1.1 as
            // the damage multiplier for "+10%".
            statModifiers.lifeSteal = 0.5f;
            gun.damage = 1.1f;
        }
    }
}
