/*
 * Works only on the host: it takes every Legendary card off each player who holds this curse and
 * hands the cards back once the player no longer holds it. Reconcile visits each player, calls
 * Seal for holders and GiveBack for non-holders who still have cards stored, and uses Busy so that
 * two passes never work on the same player at once. Sealed is shared by these passes and by Note,
 * Clear and Forfeit. Clear and Forfeit only drop the stored cards and never return them. After
 * each change of cards, Settle waits until the player's card count reaches the expected value
 * before the next step runs.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LanroRex.Art;
using LanroRex.Effects;
using ModdingUtils.Utils;
using Photon.Pun;
using RarityLib.Utils;
using UnityEngine;

namespace LanroRex.Cards
{
    public class CurseOfHubris : Curse
    {
        public static CardInfo Card;

        /// <summary>Host's memory: which cards it took off each player, so they can be given back.</summary>
        private static readonly Dictionary<int, List<CardInfo>> Sealed = new Dictionary<int, List<CardInfo>>();

        /// <summary>Players with a pass in flight, so two passes never work on the same player at once.</summary>
        private static readonly HashSet<int> Busy = new HashSet<int>();

        protected override string GetTitle() => "Curse of Hubris";

        protected override string GetDescription() => "Everyone's Legendary cards are sealed until the curse ends. Legendaries can still be picked.";

        protected override GameObject GetCardArt() => CardArt.Template<CurseOfHubrisArt>("Curse of Hubris art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;

        public override string Code => "Hu";

        protected override IEnumerable<CardInfoStat> CurseStats()
        {
            yield return Stat("Legendaries", "Sealed");
        }

        /// <summary>
        /// Offline mode counts as host, so Reconcile also runs in local games. On other clients it
        /// returns at once.
        /// </summary>
        private static bool IsHost => PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode;

        /// <summary>
        /// Matches by card name rather than by reference.
        /// </summary>
        private static bool Has(Player player) => Card != null && player.data.currentCards.Any(c => c != null && c.name == Card.name);

        /// <summary>A Legendary card. Curses are never touched.</summary>
        internal static bool IsLegendary(CardInfo card) =>
            card != null && RarityUtils.GetRarity("Legendary") is var r && r != CardInfo.Rarity.Common && card.rarity == r && Curses.Of(card) == null;

        public override string Note(Player player)
        {
            // Returns null when nothing is stored for the player. For example, three sealed cards
            // give "3 Legendary sealed".
            var count = Sealed.TryGetValue(player.playerID, out var held) ? held.Count : 0;
            return count > 0 ? Loc.F("{0} Legendary sealed", count) : null;
        }

        public override IEnumerator AfterCast(List<Player> targets)
        {
            yield return Reconcile();
        }

        /// <summary>Forget what was taken off.</summary>
        internal static void Clear() => Sealed.Clear();

        /// <summary>The player's memory goes with their life.</summary>
        internal static void Forfeit(Player player) => Sealed.Remove(player.playerID);

        /// <summary>Look at every player now: seal the cards of those holding the curse, give back to those who no longer do.</summary>
        internal static IEnumerator Reconcile()
        {
            // Only the host changes cards, and nothing can be matched until the card itself is
            // registered.
            if (!IsHost || Card == null)
            {
                yield break;
            }
            // Takes a snapshot with ToList because the player list may change during the yields
            // below.
            foreach (Player player in PlayerManager.instance.players.Where(p => p != null).ToList())
            {
                // Add returns false when another pass is already working on this player, so that
                // player is skipped this time.
                if (!Busy.Add(player.playerID))
                {
                    continue;
                }
                // The finally block frees the player even if Seal or GiveBack exits early.
                try
                {
                    // A holder is sealed, a non-holder with stored cards gets them back, and any
                    // other player is left alone.
                    if (Has(player))
                    {
                        yield return Seal(player);
                    }
                    else if (Sealed.ContainsKey(player.playerID))
                    {
                        yield return GiveBack(player);
                    }
                }
                finally
                {
                    Busy.Remove(player.playerID);
                }
            }
        }

        private static IEnumerator Seal(Player player)
        {
            var cards = player.data.currentCards;
            var dupes = new Dictionary<string, int>();
            var toClear = new List<int>();
            // Walks from the end, so the indices in toClear come out in descending order. For each
            // card name, the copies that MainCharacterSyndrome reports as borrowed are kept,
            // counting from the end. Example: three copies of one Legendary with a borrowed count
            // of 1 keep the last copy and put the other two indices in toClear.
            for (int i = cards.Count - 1; i >= 0; i--)
            {
                var card = cards[i];
                if (!IsLegendary(card))
                {
                    continue;
                }
                // seen stays 0 when the name has not been counted yet.
                dupes.TryGetValue(card.name, out var seen);
                if (seen < MainCharacterSyndrome.BorrowedCount(player, card.name))
                {
                    // This copy is one the player borrowed; it stays.
                    dupes[card.name] = seen + 1;
                }
                else
                {
                    toClear.Add(i);
                }
            }
            // With nothing to take, no memory entry is created and no message is sent.
            if (toClear.Count == 0)
            {
                yield break;
            }
            // Appends to any existing list, so cards from repeated seals add up and all come back
            // in one GiveBack.
            if (!Sealed.TryGetValue(player.playerID, out var kept))
            {
                Sealed[player.playerID] = kept = new List<CardInfo>();
            }
            // The CardInfo objects are read before removal, because the indices stop matching once
            // cards are removed.
            var taken = toClear.Select(i => cards[i]).ToList();
            kept.AddRange(taken);
            // The card count Settle waits for once the removal has landed.
            var expected = cards.Count - toClear.Count;
            LanroRex.Log.LogInfo($"Curse of Hubris: player {player.playerID}'s {string.Join(", ", taken.Select(c => c.cardName))} sealed");
            ModdingUtils.Utils.Cards.instance.RemoveCardsFromPlayer(player, toClear.ToArray(), true);
            Curses.Tell(Loc.F("{0}: {1} sealed by Curse of Hubris", Curses.Name(player), string.Join(", ", taken.Select(c => Loc.T(c.cardName)))));
            yield return Settle(player, expected);
        }

        private static IEnumerator GiveBack(Player player)
        {
            // The entry is removed before any card is added back, so a later pass cannot return
            // the same cards twice.
            var kept = Sealed[player.playerID];
            Sealed.Remove(player.playerID);
            LanroRex.Log.LogInfo($"Curse of Hubris: player {player.playerID} gets back {string.Join(", ", kept.Select(c => c.cardName))}");
            foreach (var card in kept)
            {
                // Cards are added one at a time, and each add is expected to raise the count by
                // exactly one.
                var expected = player.data.currentCards.Count + 1;
                ModdingUtils.Utils.Cards.instance.AddCardToPlayer(player, card, false, Abbreviation(card), 0f, 0f, true);
                yield return Settle(player, expected);
            }
            // Announces only when at least one card came back.
            if (kept.Count > 0)
            {
                Curses.Tell(Loc.F("{0} gets back {1}", Curses.Name(player), string.Join(", ", kept.Select(c => Loc.T(c.cardName)))));
            }
        }

        /// <summary>Give the move a moment to land before the next one looks at the lists.</summary>
        private static IEnumerator Settle(Player player, int expected)
        {
            // Waits 0.3 s, then checks every 0.1 s until the count matches, the player is gone, or
            // 50 checks have passed. The extra 0.1 s at the end means the worst case is about 5.4
            // s.
            yield return new WaitForSecondsRealtime(0.3f);
            for (float t = 0f; t < 5f && player != null && player.data.currentCards.Count != expected; t += 0.1f)
            {
                yield return new WaitForSecondsRealtime(0.1f);
            }
            yield return new WaitForSecondsRealtime(0.1f);
        }

        private static string Abbreviation(CardInfo card)
        {
            // Removes spaces and keeps the first two characters. For example, "Big Gun" becomes
            // "Bi". A null name becomes "", and a one-letter name is kept whole.
            var name = (card.cardName ?? "").Replace(" ", "");
            return name.Length < 2 ? name : name.Substring(0, 2);
        }
    }
}
