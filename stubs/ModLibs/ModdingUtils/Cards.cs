// Stand-in for ModdingUtils.Utils: giving, taking and validating cards (Cards) and finding players (FindPlayer).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ModdingUtils.Extensions;
using RarityLib.Utils;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;

namespace ModdingUtils.Utils
{
    /// <summary>Gives cards to players through the game's own path, takes them back, and decides what a player may get.</summary>
    public sealed class Cards
    {
        public enum SelectionType { All, Oldest, Newest, Random }

        public static readonly Cards instance = new Cards();

        static Cards() => GameCards.Install();

        private readonly List<Func<Player, CardInfo, bool>> _validators = new List<Func<Player, CardInfo, bool>>();
        private readonly List<CardInfo> _hidden = new List<CardInfo>();

        /// <summary>
        /// Gives the card: the game applies its stats (ApplyCardStats, which puts it among the player's cards
        /// and calls its OnAddCard), then it goes on the card bar.
        /// </summary>
        public void AddCardToPlayer(Player player, CardInfo card, bool reassign = false, string twoLetterCode = "",
            float forceDisplay = 0f, float forceDisplayDelay = 0f, bool addToCardBar = true)
        {
            if (player == null || card == null) return;
            ApplyCardStats stats = card.GetComponent<ApplyCardStats>();
            stats.playerToUpgrade = player;
            stats.ApplyStats();
            if (addToCardBar && CardBarHandler.instance != null) CardBarHandler.instance.AddCard(player.playerID, card);
        }

        /// <summary>Removes the cards at those indices of the player's cards; returns them.</summary>
        public CardInfo[] RemoveCardsFromPlayer(Player player, int[] indices, bool editCardBar = true)
        {
            List<CardInfo> cards = player.data.currentCards;
            var chosen = indices.Where(i => i >= 0 && i < cards.Count).Distinct().OrderBy(i => i).ToList();
            CardInfo[] removed = chosen.Select(i => cards[i]).ToArray();
            Remove(player, chosen, editCardBar);
            return removed;
        }

        /// <summary>Removes copies of the card (every copy, the oldest, the newest or a random one); returns how many.</summary>
        public int RemoveCardFromPlayer(Player player, CardInfo card, SelectionType selectType = SelectionType.All, bool editCardBar = true)
        {
            List<CardInfo> cards = player.data.currentCards;
            var copies = Enumerable.Range(0, cards.Count).Where(i => cards[i] != null && card != null && cards[i].name == card.name).ToList();
            if (copies.Count == 0) return 0;
            var chosen = selectType switch
            {
                SelectionType.Oldest => new List<int> { copies.First() },
                SelectionType.Newest => new List<int> { copies.Last() },
                SelectionType.Random => new List<int> { copies[UnityEngine.Random.Range(0, copies.Count)] },
                _ => copies,
            };
            Remove(player, chosen, editCardBar);
            return chosen.Count;
        }

        /// <summary>Removes every card of the player; returns them.</summary>
        public CardInfo[] RemoveAllCardsFromPlayer(Player player, bool clearBar = true)
        {
            CardInfo[] removed = player.data.currentCards.ToArray();
            Remove(player, Enumerable.Range(0, removed.Length).ToList(), clearBar);
            return removed;
        }

        /// <summary>
        /// Each removed card's OnRemoveCard runs while it is still held (last one first) and the card leaves.
        /// Two frames later, once what those calls destroyed is gone, the player is fully reset (Player.FullReset:
        /// base stats, no cards) and every remaining card is given again, its OnAddCard included. The health
        /// share and the dead or alive state are kept.
        /// </summary>
        private void Remove(Player player, List<int> indices, bool editCardBar)
        {
            List<CardInfo> cards = player.data.currentCards;
            foreach (int i in indices.OrderByDescending(i => i))
            {
                CustomCard.CallOnRemove(cards[i], player);
                cards.RemoveAt(i);
            }
            PlayerManager.Instance.StartCoroutine(Reassign(player, editCardBar));
        }

        private IEnumerator Reassign(Player player, bool editCardBar)
        {
            yield return null;
            yield return null;
            if (player == null) yield break;
            List<CardInfo> kept = player.data.currentCards.ToList();
            float health = player.data.maxHealth > 0f ? player.data.health / player.data.maxHealth : 1f;
            player.FullReset();
            if (editCardBar && CardBarHandler.instance != null) CardBarHandler.instance.ClearCardBar(player.playerID);
            foreach (CardInfo card in kept) AddCardToPlayer(player, card, false, "", 0f, 0f, editCardBar);
            if (!player.data.dead) player.data.health = health * player.data.maxHealth;
        }

        /// <summary>The card is not in a category the player has blacklisted, respects allowMultiple, and every validation function accepts it.</summary>
        public bool PlayerIsAllowedCard(Player player, CardInfo card)
        {
            if (player == null || card == null) return false;
            var banned = player.data.stats.GetAdditionalData().blacklistedCategories;
            if (card.categories != null && card.categories.Any(c => c != null && banned.Contains(c))) return false;
            if (!card.allowMultiple && player.data.currentCards.Any(c => c != null && c.name == card.name)) return false;
            return _validators.All(v => v(player, card));
        }

        public void AddCardValidationFunction(Func<Player, CardInfo, bool> function)
        {
            _validators.Add(function);
        }

        /// <summary>Keeps the card registered but out of the pool the game deals from.</summary>
        public void AddHiddenCard(CardInfo card)
        {
            if (card == null) return;
            _hidden.RemoveAll(c => c == null || c.name == card.name);
            _hidden.Add(card);
            GameCards.SyncPool();
        }

        /// <summary>
        /// A random card of the pool, weighted by rarity (RarityLib's relative rarity), that the player is
        /// allowed and that passes the condition; null after maxattempts failed draws.
        /// </summary>
        public CardInfo DrawRandomCardWithCondition(CardInfo[] cards, Player player, Gun gun, GunAmmo gunAmmo,
            CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats,
            Func<CardInfo, Player, Gun, GunAmmo, CharacterData, HealthHandler, Gravity, Block, CharacterStatModifiers, bool> condition,
            int maxattempts = 1000)
        {
            var pool = (cards ?? new CardInfo[0]).Where(c => c != null).ToList();
            if (pool.Count == 0) return null;
            var weights = pool.Select(c => RarityUtils.GetRarityData(c.rarity)?.relativeRarity ?? 1f).ToList();
            float total = weights.Sum();
            for (int attempt = 0; attempt < maxattempts; attempt++)
            {
                float roll = UnityEngine.Random.Range(0f, total);
                int pick = 0;
                while (pick < pool.Count - 1 && roll > weights[pick]) roll -= weights[pick++];
                CardInfo card = pool[pick];
                if ((player == null || PlayerIsAllowedCard(player, card))
                    && (condition == null || condition(card, player, gun, gunAmmo, data, health, gravity, block, characterStats)))
                {
                    return card;
                }
            }
            return null;
        }

        internal bool IsHidden(CardInfo card) => card != null && _hidden.Any(h => h != null && h.name == card.name);
    }

    public static class FindPlayer
    {
        /// <summary>The player with that player id whose view belongs to that actor, or null.</summary>
        public static Player GetPlayerWithActorAndPlayerIDs(int actorID, int playerID)
        {
            if (PlayerManager.instance == null) return null;
            return PlayerManager.instance.players.FirstOrDefault(p => p != null && p.playerID == playerID && p.data.view.OwnerActorNr == actorID);
        }
    }
}
