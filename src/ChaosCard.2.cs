/*
 * Common base for this mod's cards. It fixes the mod name, supplies no card art and lists the
 * stats from CardStats with the positive ones first. It also holds static helpers the cards share.
 */
using System.Linq;
using RarityLib.Utils;
using UnboundLib.Cards;
using UnityEngine;

namespace LanroRex
{
    public abstract class ChaosCard : CustomCard
    {
        protected abstract CardInfoStat[] CardStats();

        public override string GetModName() => LanroRex.CardModName;

        protected override GameObject GetCardArt() => null;

        protected sealed override CardInfoStat[] GetStats() =>
            CardStats().OrderByDescending(s => s.positive).ToArray();

        // Counts the copies of a card by name among the player's current cards.
        public static int Count(Player player, CardInfo card)
        {
            if (player == null || card == null || player.data == null)
            {
                return 0;
            }

            // Matching on the object name counts copies even when they are different CardInfo
            // objects.
            return player.data.currentCards.Count(c => c != null && c.name == card.name);
        }

        // Falls back to the stock rarity when the named rarity comes back as Common.
        protected static CardInfo.Rarity ModdedRarity(string name, CardInfo.Rarity fallback)
        {
            CardInfo.Rarity rarity = RarityUtils.GetRarity(name);
            // A named rarity that really is Common also takes the fallback.
            return rarity != CardInfo.Rarity.Common ? rarity : fallback;
        }

        protected static CardInfoStat Stat(string stat, string amount, bool positive) =>
            new CardInfoStat
            {
                stat = stat,
                amount = amount,
                positive = positive,
                simepleAmount = CardInfoStat.SimpleAmount.notAssigned,
            };

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
        }
    }
}
