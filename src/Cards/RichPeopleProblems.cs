/*
 * On the host, replaces each owned copy of this card with up to three random Epic cards. The swap
 * runs for every player when a pick phase ends, or right after the add in the sandbox. Each round
 * removes the last copy and waits until the card list shrinks by one, then adds the picks one at a
 * time with real-time pauses. It then sends an RPC so every client shows a popup and previews of
 * the new cards. A set of player IDs keeps two swaps for one player from running at once.
 */
using ModdingUtils.Extensions;
using Photon.Pun;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    public class RichPeopleProblems : ChaosCard
    {
        public static CardInfo Card;
        public const int Epics = 3;

        /// <summary>
        /// Player IDs with a swap running; a second coroutine for the same player exits at once,
        /// and the running loop handles any extra copy.
        /// </summary>
        private static readonly HashSet<int> Swapping = new HashSet<int>();

        protected override string GetTitle()
        {
            return "Rich People Problems";
        }

        protected override string GetDescription()
        {
            return "Turns into 3 random Epics.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<Art.RichPeopleProblemsArt>("Rich People Problems art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return ModdedRarity("Legendary", CardInfo.Rarity.Rare);
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return GoldTheme;
        }

        protected override CardInfoStat[] CardStats()
        {
            return
            [
                Stat("Epic", Epics + " random")
            ];
        }

        /// <summary>
        /// Offline play counts as host, so the swap also runs without a network room.
        /// </summary>
        private static bool IsHost => PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode;

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            if (TestTools.InSandbox && IsHost)
                LanroRex.Instance.StartCoroutine(SwapPending(player));
        }

        internal static IEnumerator OnPickEnd(IGameModeHandler gm)
        {
            if (!IsHost)
                yield break;
            foreach (var player in PlayerManager.instance.players.ToList())
                yield return SwapPending(player);
        }

        private static int Owned(Player player)
        {
            // Copies lent out through MainCharacterSyndrome are not counted, so only truly owned
            // copies get swapped.
            return Count(player, Card) - MainCharacterSyndrome.BorrowedCount(player, Card.name);
        }

        private static IEnumerator SwapPending(Player player)
        {
            yield return null; // Let the add's own sunset/absorb and the other add-time patches settle first.
            if (player == null || !Swapping.Add(player.playerID))
                yield break;
            try
            {
                // One round per owned copy: two copies give two rounds of three Epics.
                while (player != null && Owned(player) > 0)
                {
                    var pool = MainCharacterSyndrome.Pool(player, "Epic");
                    // An empty pool ends the whole swap, leaving this copy in place; the finally
                    // block still frees the player.
                    if (pool.Count == 0)
                    {
                        LanroRex.Log.LogInfo($"Rich People Problems: no Epic player {player.playerID} can get");
                        yield break;
                    }
                    var picks = new List<CardInfo>();
                    // Sampling removes each pick from the pool, so there are no duplicates, and a
                    // pool of two yields only two cards.
                    while (picks.Count < Epics && pool.Count > 0)
                    {
                        var index = Random.Range(0, pool.Count);
                        picks.Add(pool[index]);
                        pool.RemoveAt(index);
                    }

                    // The owned copy is the last one with this name.
                    var current = player.data.currentCards;
                    var copy = current.FindLastIndex(card => card != null && card.name == Card.name);
                    // A player holding 10 cards is expected to have 9 once the removal lands.
                    var expected = current.Count - 1;
                    LanroRex.Log.LogInfo($"Rich People Problems: player {player.playerID} gets {string.Join(", ", picks.Select(p => p.cardName))}");
                    ModdingUtils.Utils.Cards.instance.RemoveCardsFromPlayer(player, new[] { copy }, true);
                    // The removal is a coroutine too: let it settle before the grants start appending.
                    yield return new WaitForSecondsRealtime(0.4f);
                    // Polls every 0.1 s for up to 5 s, then goes on even if the count never
                    // matched.
                    for (var waited = 0f; waited < 5f && player.data.currentCards.Count != expected; waited += 0.1f)
                        yield return new WaitForSecondsRealtime(0.1f);
                    yield return new WaitForSecondsRealtime(0.2f);
                    foreach (var pick in picks)
                    {
                        ModdingUtils.Utils.Cards.instance.AddCardToPlayer(player, pick, false, "RP", 0f, 0f, true);
                        yield return new WaitForSecondsRealtime(0.3f);
                    }
                    // Names are joined with '|' here and split on it again in RPCA_Swapped.
                    NetworkingManager.RPC(typeof(RichPeopleProblems), nameof(RPCA_Swapped),
                        player.playerID, string.Join("|", picks.Select(p => p.cardName)));
                }
            }
            finally
            {
                if (player != null)
                    Swapping.Remove(player.playerID);
            }
        }

        [UnboundRPC]
        private static void RPCA_Swapped(int playerId, string cardNames)
        {
            var player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            if (player == null)
                return;
            var names = cardNames.Split('|');
            Unbound.BuildInfoPopup("<color=#C77DFF>" + Loc.F("{0} gets {1}!", Effects.Curses.Name(player), string.Join(", ", names.Select(Loc.T))) + "</color>");
            for (var i = 0; i < names.Length; i++)
            {
                int index = i;
                // The card is found by display name among the choosable cards. Previews start 1.5
                // s apart and last 1.4 s, so they do not overlap. index is a per-pass copy so each
                // lambda keeps its own value.
                CardShow.Show(playerId, CardChoice.instance.cards.FirstOrDefault(c => c != null && c.cardName == names[index]),
                    duration: 1.4f, delay: i * 1.5f);
            }
        }
    }
}
