/*
 * A card that multiplies health by 1.6, size by 1.15 and movement speed by 0.9, and calls
 * Combos.MergeSoon each time a player gains it.
 */
using UnboundLib.Cards;
using UnityEngine;

namespace LanroRex.Cards
{
    public class Heavyweight : ChaosCard
    {
        public static CardInfo Card;

        protected override string GetTitle() => "Heavyweight";
        /// <summary>
        /// The rich-text color tag renders the combo hint in yellow on the card face.
        /// </summary>
        protected override string GetDescription() => "Bigger and tougher, but slower.\n<color=#FFD24A>Combo with Punchy Bullets + Punching Glove</color>";
        protected override GameObject GetCardArt() => CardArt.Template<Art.HeavyweightArt>("Heavyweight art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DefensiveBlue;

        protected override CardInfoStat[] CardStats() => new[]
        {
            ChaosCard.Stat("HP", "+60%", true),
            ChaosCard.Stat("Size", "+15%", false),
            ChaosCard.Stat("Speed", "-10%", false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            statModifiers.health = 1.6f;
            statModifiers.sizeMultiplier = 1.15f;
            // 0.9 is the -10% speed: a base speed of 1.0 becomes 0.9.
            statModifiers.movementSpeed = 0.9f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // This runs on every copy added, not only the first, so each new copy triggers another
            // Combos check.
            Combos.MergeSoon(player);
        }
    }
}
