/*
 * Defines the Bunker card, a common card that doubles health in exchange for less damage and a
 * slower attack, matching its three stat lines.
 */
using UnityEngine;
using UnboundLib.Cards;
using LanroRex.Art;

namespace LanroRex.Cards
{
    public class Bunker : ChaosCard
    {
        public static CardInfo Card;

        protected override string GetTitle()
        {
            return "Bunker";
        }

        protected override string GetDescription()
        {
            return "Hard to kill, slow to fight back.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<BunkerArt>("Bunker art");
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
                Stat("HP", "+100%", true),
                Stat("Damage", "-25%", false),
                Stat("ATKSPD", "-30%", false),
            };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // Multipliers matching the displayed stats: 2 is +100% HP, 0.75 is -25% damage, and
            // attackSpeed 1.3 is shown as -30% ATKSPD.
            statModifiers.health = 2f;
            gun.damage = 0.75f;
            gun.attackSpeed = 1.3f;
        }
    }
}
