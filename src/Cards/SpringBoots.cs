/*
 * Defines a movement card that adds jumps and run speed, and asks Combos to look at merging each
 * time it is picked up.
 */
using UnboundLib.Cards;
using UnityEngine;
using LanroRex.Effects;

namespace LanroRex.Cards
{
    public class SpringBoots : ChaosCard
    {
        public static CardInfo Card;

        protected override string GetTitle() => "Spring Boots";
        protected override string GetDescription() => "Jump twice more, run faster.\n<color=#FFD24A>Combo with Sugar Rush + Momentum</color>";
        protected override GameObject GetCardArt() => CardArt.Template<Art.SpringBootsArt>("Spring Boots art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.PoisonGreen;
        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Jumps", "+2", true),
            Stat("Speed", "+25%", true),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // Matches the card's +2 jumps and the +25% speed shown as a 1.25 multiplier.
            statModifiers.numberOfJumps = 2;
            statModifiers.movementSpeed = 1.25f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Called on every add, so a combo can be found whichever of its cards arrives last.
            Combos.MergeSoon(player);
        }
    }
}
