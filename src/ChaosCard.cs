using System.Linq;
using RarityLib.Utils;
using UnboundLib.Cards;
using UnityEngine;

namespace LanroRex
{
    // The common parts of the mod's cards: a card counter that reads 0 for a suppressed player, and sane
    // defaults.
    public abstract class ChaosCard : CustomCard
    {
        // That player's own cards count as absent (see Count).
        internal static Player Suppressed;

        /// <summary>
        /// The sort is stable: positive stats come first, each group keeping the order CardStats
        /// gave.
        /// </summary>
        protected sealed override CardInfoStat[] GetStats() =>
            CardStats().OrderByDescending(s => s.positive).ToArray();

        protected abstract CardInfoStat[] CardStats();

        public override string GetModName() => "Teltelin";

        // No card art.
        protected override GameObject GetCardArt() => null;

        // How many copies of a card the player holds - 0 while the player is Suppressed.
        public static int Count(Player player, CardInfo card)
        {
            // A null Suppressed never matches, since a null player falls through to CountRaw.
            if (player != null && player == Suppressed)
            {
                return 0;
            }

            return CountRaw(player, card);
        }

        // The raw count, ignoring Suppressed.
        public static int CountRaw(Player player, CardInfo card)
        {
            if (player == null || card == null || player.data == null)
            {
                return 0;
            }

            // Counts by name, not by reference, so every copy of the same card adds up.
            return player.data.currentCards.Count(c => c != null && c.name == card.name);
        }

        protected static CardInfo.Rarity ModdedRarity(string name, CardInfo.Rarity fallback)
        {
            var rarity = RarityUtils.GetRarity(name);
            // A lookup that returns Common counts as not found, so a rarity that really is Common
            // also ends on the fallback.
            return rarity != CardInfo.Rarity.Common ? rarity : fallback;
        }

        protected static CardThemeColor.CardThemeColorType GoldTheme =>
            CardThemeLib.CardThemeLib.instance.CreateOrGetType("TeltelinGold", new CardThemeColor
            {
                targetColor = new Color(1f, 0.78f, 0.22f),
                bgColor = new Color(0.22f, 0.15f, 0.03f),
            });

        protected static CardInfoStat Stat(string stat, string amount, bool positive = true, bool? good = null, bool? local = null)
        {
            return new CardInfoStat
            {
                stat = stat,
                amount = amount,
                positive = good ?? local ?? positive,
                simepleAmount = CardInfoStat.SimpleAmount.notAssigned,
            };
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
        }
    }
}
