/*
 * On the host, OnPickEnd walks every player and runs Deal once per copy of this card they hold,
 * each deal finishing before the next starts. A deal first needs an eligible Common in the
 * holder's hand, then rolls whether the upgrade stays with the holder or goes to the leading
 * opponent. The recipient loses a random eligible Common and gains a random Rare from
 * MainCharacterSyndrome's pool. Deal waits for the removal to show in the card list before adding
 * the Rare, then sends RPCA_Deal so clients show a popup and the new card. RandomCommon and
 * Dealable decide which slots count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LanroRex.Effects;
using ModdingUtils.Utils;
using Photon.Pun;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>
    /// Better Call Saul: each pick phase, a Common card you own becomes a Rare.
    /// </summary>
    public class BetterCallSaul : ChaosCard
    {
        /// <summary>
        /// While null, OnPickEnd deals nothing; its name also keeps this card out of the upgrade
        /// slots and out of the Rare pool.
        /// </summary>
        public static CardInfo Card;

        /// <summary>Chance the upgrade is applied to the holder; otherwise it goes to an opponent.</summary>
        public const float DealChance = 0.75f;

        protected override string GetTitle() => "Better Call Saul";
        protected override string GetDescription() =>
            "Each pick phase, one of your Common cards becomes a Rare.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.BetterCallSaulArt>("Better Call Saul art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
        protected override CardThemeColor.CardThemeColorType GetTheme() =>
            CardThemeColor.CardThemeColorType.EvilPurple;
        protected override CardInfoStat[] CardStats()
        {
            return new CardInfoStat[]
            {
                Stat("Common card", "Rare", positive: true),
                Stat("For you", "75%", positive: true),
                Stat("For an opponent", "25%", positive: false),
            };
        }

        /// <summary>
        /// Deals roll random numbers, so only the master client, or an offline game, runs them;
        /// other clients learn the outcome through RPCA_Deal.
        /// </summary>
        private static bool IsHost => PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode;

        internal static IEnumerator OnPickEnd(IGameModeHandler gm)
        {
            if (!IsHost)
            {
                yield break;
            }

            if (Card == null)
            {
                yield break;
            }

            // Snapshot of the player list, so the loop is not affected if the live list changes
            // during the seconds each yielded deal takes.
            var holders = PlayerManager.instance.players.ToList();
            foreach (var player in holders)
            {
                // One deal per copy held: with two copies, Deal runs twice in a row.
                var deals = ChaosCard.Count(player, Card);
                for (var i = 0; i < deals && player != null; i++)
                {
                    yield return Deal(player, gm);
                }
            }
        }

        private static IEnumerator Deal(Player player, IGameModeHandler gm)
        {
            // The holder must own an eligible Common even when the upgrade later goes to an
            // opponent; with none, the deal is lost before the roll.
            if (!RandomCommon(player, out _))
            {
                LanroRex.Log.LogInfo($"Better Call Saul: player {player.playerID} has no Common to upgrade");
                yield break;
            }

            // Random.value lies in 0 to 1, so values under 0.75 (about three in four) keep the
            // upgrade for the holder.
            var forHolder = UnityEngine.Random.value < DealChance;
            var target = forHolder ? player : Leader(player, gm);

            // Leader is null when there are no opponents; the slot is picked again here, so for
            // the holder it can differ from the one checked above.
            if (target == null || !RandomCommon(target, out var index))
            {
                LanroRex.Log.LogInfo($"Better Call Saul: player {player.playerID}'s upgrade would go to an opponent, who has no Common");
                yield break;
            }

            // This card is filtered out so the reward is never another copy of it.
            var rarePool = MainCharacterSyndrome.Pool(target, "Rare").Where(c => c.name != Card.name).ToList();
            if (rarePool.Count == 0)
            {
                LanroRex.Log.LogInfo($"Better Call Saul: no Rare for player {target.playerID}");
                yield break;
            }

            var reward = rarePool[UnityEngine.Random.Range(0, rarePool.Count)];

            var cards = target.data.currentCards;
            // Read before removal because its name is still needed for the log and the RPC once
            // the slot is gone.
            var old = cards[index];
            LanroRex.Log.LogInfo($"Better Call Saul: player {player.playerID}'s deal{(forHolder ? "" : $" goes to player {target.playerID}")}: {old.cardName} becomes {reward.cardName}");

            // Card count once the removal lands; the wait loop compares against it.
            var expected = cards.Count - 1;
            ModdingUtils.Utils.Cards.instance.RemoveCardsFromPlayer(target, new[] { index }, true);

            yield return new WaitForSecondsRealtime(0.4f);
            // Polls every 0.1 s until the list has shrunk by one, capped at about 50 polls (the
            // counter rises 0.1 per pass up to 5); if it never matches, the Rare is added anyway.
            for (var i = 0f; i < 5f && target.data.currentCards.Count != expected; i += 0.1f)
            {
                yield return new WaitForSecondsRealtime(0.1f);
            }
            yield return new WaitForSecondsRealtime(0.2f);

            ModdingUtils.Utils.Cards.instance.AddCardToPlayer(target, reward, false, "SG", 0f, 0f, true);
            yield return new WaitForSecondsRealtime(0.2f);

            // Sent after both card changes and carries names, not indices, so clients only display
            // the finished swap.
            NetworkingManager.RPC(typeof(BetterCallSaul), nameof(RPCA_Deal),
                player.playerID, target.playerID, old.cardName, reward.cardName);

            yield return new WaitForSecondsRealtime(0.5f);
        }

        /// <summary>Random pick from a player's dealable Common cards.</summary>
        private static bool RandomCommon(Player player, out int index)
        {
            var cards = player.data.currentCards;
            // Works on indices so duplicate cards stay separate slots; for [A Common, B Rare, A
            // Common] with both A dealable this gives [0, 2].
            var dealable = Enumerable.Range(0, cards.Count)
                .Where(i => Dealable(player, cards, i) && cards[i].rarity == CardInfo.Rarity.Common)
                .ToList();

            // -1 marks no candidate; callers use index only when this returns true.
            index = dealable.Count > 0 ? dealable[UnityEngine.Random.Range(0, dealable.Count)] : -1;
            return index >= 0;
        }

        private static bool Dealable(Player player, List<CardInfo> cards, int i)
        {
            var card = cards[i];
            // Empty slots, this card itself and cursed cards are never upgraded.
            if (card == null || card.name == Card.name || Curses.Of(card) != null)
            {
                return false;
            }

            // With no borrowed copies of this card, every copy is dealable.
            var borrowed = MainCharacterSyndrome.BorrowedCount(player, card.name);
            if (borrowed <= 0)
            {
                return true;
            }

            var total = cards.Count(x => x != null && x.name == card.name);
            var own = total - borrowed;
            // Only the first own copies in list order pass; e.g. three copies with one borrowed
            // gives own = 2, so the copies at seen 1 and 2 pass and the third fails.
            var seen = cards.Take(i + 1).Count(x => x != null && x.name == card.name);
            return seen <= own;
        }

        /// <summary>The leading opponent by rounds, then points.</summary>
        private static Player Leader(Player player, IGameModeHandler gm)
        {
            // Only players on another team count; teammates are never chosen.
            var opponents = PlayerManager.instance.players.Where(p => p != null && p.teamID != player.teamID).ToList();
            if (opponents.Count == 0)
            {
                return null;
            }

            // Most rounds first, then most points among those: opponents at (2 rounds, 1 point),
            // (2, 3) and (1, 5) give the one at (2, 3).
            var scores = opponents.Select(p => (player: p, score: gm.GetTeamScore(p.teamID))).ToList();
            var rounds = scores.Max(x => x.score.rounds);
            var points = scores.Where(x => x.score.rounds == rounds).Max(x => x.score.points);

            var leaders = scores.Where(x => x.score.rounds == rounds && x.score.points == points)
                .Select(x => x.player).ToList();
            // Ties on both rounds and points are broken at random.
            return leaders[UnityEngine.Random.Range(0, leaders.Count)];
        }

        [UnboundRPC]
        private static void RPCA_Deal(int playerId, int recipientId, string oldName, string newName)
        {
            // Players are looked up by ID on each receiving client; if either is missing, nothing
            // is shown.
            var player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            var target = PlayerManager.instance.players.Find(p => p.playerID == recipientId);
            if (player == null || target == null)
            {
                return;
            }

            // Wording depends on whether the holder kept the upgrade; card names go through Loc.T
            // before formatting.
            var reward = playerId == recipientId
                ? Loc.F("{0}: {1} becomes {2}!", Curses.Name(player), Loc.T(oldName), Loc.T(newName))
                : Loc.F("{0}'s upgrade goes to {1}: {2} becomes {3}!", Curses.Name(player), Curses.Name(target), Loc.T(oldName), Loc.T(newName));
            Unbound.BuildInfoPopup("<color=#FFD24A>" + reward + "</color>");

            // The card is found by display name; FirstOrDefault gives null when no name matches.
            CardShow.Show(recipientId,
                CardChoice.instance.cards.FirstOrDefault(c => c != null && c.cardName == newName), 3f, 0f);
        }
    }
}
