/*
 * Swaps each held copy of this card for a random Legendary the player may take, lends it for one
 * point, then takes it back. The host runs SwapPending for each player at pick end, or right away
 * when the card is added in the sandbox. SwapPending removes one copy, waits for the card list to
 * shrink, adds the Legendary, records its name in Borrowed and announces it through RPCA_Swapped.
 * At point end TakeBack removes the recorded names and stores the expected card count in Settling,
 * which Settled polls and then clears. Borrowed and Settling are cleared at game start; Swapping
 * keeps two swaps for the same player from overlapping.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LanroRex.Effects;
using TeltelinHazards;
using ModdingUtils.Utils;
using Photon.Pun;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnboundLib.Utils;
using UnityEngine;
using static LanroRex.Effects.Curses;

namespace LanroRex.Cards
{
    public class MainCharacterSyndrome : ChaosCard
    {
        public static CardInfo Card;

        // Names of the Legendaries lent to each player for the current point.
        private static readonly Dictionary<int, List<string>> Borrowed = new Dictionary<int, List<string>>();

        // Who is mid-swap right now (reentrancy guard for the sandbox).
        private static readonly HashSet<int> Swapping = new HashSet<int>();

        // Card count a player should reach once the borrowed cards are removed.
        private static readonly Dictionary<int, int> Settling = new Dictionary<int, int>();

        protected override string GetTitle() => "Main Character Syndrome";
        protected override string GetDescription() => "Becomes a random Legendary for one fight. Then it's gone.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.MainCharacterSyndromeArt>("Main Character Syndrome art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;
        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Legendary", "1 random", true),
            Stat("fight", "1", false),
        };

        /// <summary>
        /// Only the master client, or an offline game, edits card lists; other clients just get the
        /// popup RPC.
        /// </summary>
        private static bool IsHost => PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode;

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // In the sandbox the swap happens as soon as the card is added instead of waiting for
            // pick end.
            if (TestTools.InSandbox && IsHost)
            {
                LanroRex.Instance.StartCoroutine(SwapPending(player));
            }
        }

        /// <summary>
        /// Swapping is not cleared here; SwapPending's finally block removes its own entry.
        /// </summary>
        internal static IEnumerator OnGameStart(IGameModeHandler gm)
        {
            Borrowed.Clear();
            Settling.Clear();
            yield break;
        }

        internal static IEnumerator OnPickEnd(IGameModeHandler gm)
        {
            if (!IsHost)
            {
                yield break;
            }
            // ToList takes a snapshot, and yield return on the nested enumerator finishes one
            // player's swaps before the next player starts.
            foreach (Player player in PlayerManager.instance.players.ToList())
            {
                yield return SwapPending(player);
            }
        }

        /// <summary>
        /// RichPeopleProblems is never handed out, even when it is a Legendary.
        /// </summary>
        private static List<CardInfo> Legendaries(Player player)
            => Pool(player, "Legendary").Where(c => c.name != RichPeopleProblems.Card.name).ToList();

        // Every enabled, non-curse card of the named rarity this player is allowed to draw.
        internal static List<CardInfo> Pool(Player player, string rarityName)
        {
            CardInfo.Rarity rarity = RarityLib.Utils.RarityUtils.GetRarity(rarityName);
            // A rarity that resolves to Common yields an empty pool.
            if (rarity == CardInfo.Rarity.Common)
            {
                return new List<CardInfo>();
            }
            return CardManager.cards.Values
                .Where(x => x.enabled && x.cardInfo != null && x.cardInfo.rarity == rarity
                    && Curses.Of(x.cardInfo) == null && ModdingUtils.Utils.Cards.instance.PlayerIsAllowedCard(player, x.cardInfo))
                .Select(x => x.cardInfo)
                .ToList();
        }

        /// <summary>
        /// Borrowed holds one name per lent copy, so the count reflects duplicates of the same
        /// Legendary.
        /// </summary>
        internal static int BorrowedCount(Player player, string cardName)
        {
            return Borrowed.TryGetValue(player.playerID, out List<string> names)
                ? names.Count(n => n == cardName) : 0;
        }

        internal static void Lend(Player player, CardInfo card)
        {
            if (!Borrowed.TryGetValue(player.playerID, out List<string> names))
            {
                names = Borrowed[player.playerID] = new List<string>();
            }
            // Duplicates are appended, so lending the same card twice records two entries.
            names.Add(card.name);
        }

        private static IEnumerator SwapPending(Player player)
        {
            // Waits one frame before reading the player's cards.
            yield return null;
            if (player == null) yield break;
            // Add returns false when a swap is already running for this player; that running loop
            // also picks up any new copies, because it repeats while the count is above zero.
            if (!Swapping.Add(player.playerID))
            {
                yield break;
            }
            try
            {
                while (player != null && ChaosCard.Count(player, Card) > 0)
                {
                    List<CardInfo> candidates = Legendaries(player);
                    if (candidates.Count == 0)
                    {
                        LanroRex.Log.LogInfo($"Main Character Syndrome: no Legendary player {player.playerID} can get");
                        yield break;
                    }
                    CardInfo legendary = candidates[UnityEngine.Random.Range(0, candidates.Count)];

                    List<CardInfo> cards = player.data.currentCards;
                    // Removes the last copy of this card and expects the list to shrink by exactly
                    // one.
                    int index = cards.FindLastIndex(c => c != null && c.name == Card.name);
                    int expected = cards.Count - 1;
                    LanroRex.Log.LogInfo($"Main Character Syndrome: player {player.playerID} gets {legendary.cardName} for a point");

                    ModdingUtils.Utils.Cards.instance.RemoveCardsFromPlayer(player, new[] { index }, true);
                    yield return new WaitForSecondsRealtime(0.4f);
                    // Polls every 0.1 s real time, up to 50 polls (about 5 s), until the removal
                    // shows up; after the limit it goes on anyway.
                    for (float t = 0f; t < 5f && player.data.currentCards.Count != expected; t += 0.1f)
                    {
                        yield return new WaitForSecondsRealtime(0.1f);
                    }
                    yield return new WaitForSecondsRealtime(0.2f);
                    ModdingUtils.Utils.Cards.instance.AddCardToPlayer(player, legendary, false, "MC", 0f, 0f, true);
                    // Records the lent name so TakeBack can remove it at point end.
                    Lend(player, legendary);
                    yield return new WaitForSecondsRealtime(0.2f);
                    NetworkingManager.RPC(typeof(MainCharacterSyndrome), nameof(RPCA_Swapped), player.playerID, legendary.cardName);
                }
            }
            finally
            {
                // Also runs on the early exit when no Legendary is available, so the player's ID
                // is released either way.
                if (player != null)
                {
                    Swapping.Remove(player.playerID);
                }
            }
        }

        [UnboundRPC]
        private static void RPCA_Swapped(int playerId, string cardName)
        {
            Player player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            if (player != null)
            {
                Unbound.BuildInfoPopup("<color=#FFD24A>" + Loc.F("{0} is the main character: {1}!", Name(player), Loc.T(cardName)) + "</color>");
            }
        }

        // Point's over: the host takes the borrowed Legendaries back.
        internal static IEnumerator OnPointEnd(IGameModeHandler gm)
        {
            if (IsHost)
            {
                TakeBack();
            }
            yield break;
        }

        // Waits until the player's card count reaches what it should be after
        // the borrowed cards were removed, then forgets the pending count.
        internal static IEnumerator Settled(Player player)
        {
            // Nothing to wait for unless TakeBack stored an expected count for this player.
            if (player == null || !Settling.TryGetValue(player.playerID, out int expected))
            {
                yield break;
            }
            // Same wait pattern as SwapPending: 0.4 s, then up to 50 polls of 0.1 s, then 0.2 s.
            yield return new WaitForSecondsRealtime(0.4f);
            for (float t = 0f; t < 5f && player.data.currentCards.Count != expected; t += 0.1f)
            {
                yield return new WaitForSecondsRealtime(0.1f);
            }
            yield return new WaitForSecondsRealtime(0.2f);
            Settling.Remove(player.playerID);
        }

        internal static void TakeBack()
        {
            // ToList lets the dictionary be cleared at the end without iterating over a changing
            // collection.
            foreach (KeyValuePair<int, List<string>> entry in Borrowed.ToList())
            {
                Player player = PlayerManager.instance.players.Find(p => p.playerID == entry.Key);
                if (player == null)
                {
                    continue;
                }
                List<CardInfo> cards = player.data.currentCards;
                var indices = new List<int>();
                foreach (string name in entry.Value)
                {
                    // Each lent name claims the highest index not already claimed. With borrowed
                    // [X, X] and cards [A, X, B, X], the indices are 3 and then 1.
                    for (int i = cards.Count - 1; i >= 0; i--)
                    {
                        if (cards[i] != null && cards[i].name == name && !indices.Contains(i))
                        {
                            indices.Add(i);
                            break;
                        }
                    }
                }
                if (indices.Count > 0)
                {
                    LanroRex.Log.LogInfo($"Main Character Syndrome: player {player.playerID}'s point is over, {indices.Count} Legendary removed");
                    // Expected count after removal, read later by Settled.
                    Settling[player.playerID] = cards.Count - indices.Count;
                    ModdingUtils.Utils.Cards.instance.RemoveCardsFromPlayer(player, indices.ToArray(), true);
                }
            }
            // Entries for players no longer present are dropped here along with the rest.
            Borrowed.Clear();
        }
    }
}
