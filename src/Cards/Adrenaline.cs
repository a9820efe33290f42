/*
 * A common card that multiplies gun damage by 1.15 and provides DamageFor, a damage multiplier
 * that grows with the share of health the player is missing. DamageFor counts copies of this card
 * and of Borrowed Time together. Each time the card is added, the player is passed to
 * Combos.MergeSoon.
 */
using UnityEngine;
using UnboundLib.Cards;
using ModdingUtils.Extensions;

namespace LanroRex.Cards
{
    /// <summary>
    /// +1% damage per 1% missing HP. Combines with Denial of Death into Borrowed Time.
    /// </summary>
    public class Adrenaline : ChaosCard
    {
        public static CardInfo Card;

        protected override string GetTitle() => "Adrenaline";

        protected override string GetDescription() => "+1% damage per 1% of HP you're missing.\n<color=#FFD24A>Combo with Denial of Death</color>";

        protected override GameObject GetCardArt() => CardArt.Template<Art.AdrenalineArt>("Adrenaline art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;

        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Damage", "+15%", positive: true)
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.damage = 1.15f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            Combos.MergeSoon(player);
        }

        /// <summary>One stack per card, Borrowed Time included; scales with the fraction of HP missing.</summary>
        internal static float DamageFor(Player player)
        {
            int stacks = Count(player, Card) + Count(player, BorrowedTime.Card);
            // A player with no stacks, or with a max health of zero or less, gets the neutral 1.
            // This also keeps the division below from running on a zero max health.
            if (stacks == 0 || player.data.maxHealth <= 0f) return 1f;

            // Clamp01 keeps overhealing and negative health inside 0 to 1. For example, 25 of 100
            // HP gives missing 0.75, so one stack returns 1.75 and two stacks return 2.5.
            float missing = Mathf.Clamp01(1f - player.data.health / player.data.maxHealth);
            return 1f + missing * stacks;
        }
    }
}
