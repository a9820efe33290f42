using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LanroRex.Art;
using ModdingUtils.Utils;
using Photon.Pun;
using UnboundLib.GameModes;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>
    /// Each round a Copycat borrows a random card an opponent currently holds, for the rest
    /// of the round. Copycat itself, and cards the player isn't allowed, can't be borrowed.
    /// </summary>
    public class Copycat : ChaosCard
    {
        public static CardInfo Card;

        /// <summary>
        /// Records what each player borrowed so the round end can take exactly those cards back.
        /// </summary>
        private static readonly Dictionary<Player, List<CardInfo>> Borrowed = new Dictionary<Player, List<CardInfo>>();

        protected override string GetTitle()
        {
            return "Copycat";
        }

        protected override string GetDescription()
        {
            return "Each round, borrow a random card from an opponent.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<CopycatArt>("Copycat art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Uncommon;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.TechWhite;
        }

        protected override CardInfoStat[] CardStats()
        {
            return new[] { Stat("Cards", "+1 borrowed", true) };
        }

        // Only the host (or an offline game) hands out borrowed cards, so each borrow happens
        // once per round.
        internal static IEnumerator OnRoundStart(IGameModeHandler gm)
        {
            // Clients other than the host skip this, so a borrow is never rolled twice.
            if (!PhotonNetwork.IsMasterClient && !PhotonNetwork.OfflineMode)
            {
                yield break;
            }

            foreach (var player in PlayerManager.instance.players)
            {
                var copies = ChaosCard.Count(player, Card);
                for (int i = 0; i < copies; i++)
                {
                    // Pool every card held by the other teams.
                    var pool = PlayerManager.instance.players
                        .Where(p => p.teamID != player.teamID)
                        .SelectMany(p => p.data.currentCards)
                        .Where(c => c != null && c.name != Card.name && ModdingUtils.Utils.Cards.instance.PlayerIsAllowedCard(player, c))
                        .ToList();
                    if (pool.Count == 0)
                    {
                        // An empty pool stops all further copies for this player this round.
                        break;
                    }

                    // Uses the host's local random, which is fine because only the host rolls.
                    var borrowed = pool[Random.Range(0, pool.Count)];
                    LanroRex.Log.LogInfo($"Copycat: player {player.playerID} borrows {borrowed.cardName}");

                    // The borrowed card is added with tag "CC" and its add is reversed at round
                    // end.
                    ModdingUtils.Utils.Cards.instance.AddCardToPlayer(player, borrowed, false, "CC", 0f, 0f, true);
                    if (!Borrowed.TryGetValue(player, out var list))
                    {
                        Borrowed[player] = list = new List<CardInfo>();
                    }

                    list.Add(borrowed);

                    // Give each added card a moment before the next one.
                    yield return new WaitForSecondsRealtime(0.1f);
                }
            }
        }

        internal static IEnumerator OnRoundEnd(IGameModeHandler gm)
        {
            // Give every borrowed card back, one at a time.
            foreach (var entry in Borrowed)
            {
                if (entry.Key == null)
                {
                    continue;
                }

                foreach (var borrowed in entry.Value)
                {
                    // Removes the newest matching copy, so a card the player already owned keeps
                    // its earlier instance.
                    ModdingUtils.Utils.Cards.instance.RemoveCardFromPlayer(entry.Key, borrowed, ModdingUtils.Utils.Cards.SelectionType.Newest, true);
                    yield return new WaitForSecondsRealtime(0.1f);
                }
            }

            // Cleared only after every card has gone back, so a card is never returned twice.
            Borrowed.Clear();
        }
    }
}
