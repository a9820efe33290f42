/*
 * Defines a card that gives its holder two random cards for each copy they own, weighted by
 * rarity. Only the host or an offline game deals them: right away when the card is added in the
 * sandbox, or otherwise for every player when OnPickEnd runs. The static Opened map counts how
 * many boxes each player has already been paid for. OpenPending deals only the difference between
 * copies held and boxes counted, so repeated calls do not pay twice. OnGameStart empties the map.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LanroRex.Art;
using LanroRex.Effects;
using Photon.Pun;
using RarityLib.Utils;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Utils;
using UnityEngine;

namespace LanroRex.Cards
{
    public class MysteryBox : ChaosCard
    {
        // Opened[player.playerID] = how many boxes have been dealt. OnAddCard can run more than once for
        // the same card, so we pay out once per card of ours on the player, not once per add.
        private static readonly Dictionary<int, int> Opened = new Dictionary<int, int>();

        public static CardInfo Card;

        public const int Cards = 2;

        protected override string GetTitle() => "Mystery Box";
        protected override string GetDescription() => "Get 2 random cards, any rarity, from any pack.";
        protected override GameObject GetCardArt() => CardArt.Template<MysteryBoxArt>("Mystery Box art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.MagicPink;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Cards", "+2 random"),
        };

        // only the host deals the cards
        private static bool IsHost => PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode;

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Outside the sandbox, nothing is dealt here; OnPickEnd does the dealing instead.
            if (TestTools.InSandbox && IsHost)
                LanroRex.Instance.StartCoroutine(OpenPending(player));
        }

        internal static IEnumerator OnGameStart(IGameModeHandler gm)
        {
            Opened.Clear();
            yield break;
        }

        internal static IEnumerator OnPickEnd(IGameModeHandler gm)
        {
            // the host deals for every player, so every box gets dealt exactly once
            if (!IsHost) yield break;

            // Players are handled one after another, each waiting for the previous deal to finish.
            foreach (var player in PlayerManager.instance.players.ToList())
                yield return OpenPending(player);
        }

        private static IEnumerator OpenPending(Player player)
        {
            yield return null;   // let the pick settle first

            // With no entry yet, done stays 0. For example, three copies held with one already
            // opened gives pending = 2, which deals four cards.
            Opened.TryGetValue(player.playerID, out var done);
            var pending = Count(player, Card) - done;

            for (var i = 0; i < pending; i++)
            {
                // The box is counted before any of the waits below. Another OpenPending that reads
                // the map during those waits then sees it as already opened.
                Opened[player.playerID] = ++done;

                for (var card = 0; card < Cards; card++)
                {
                    // The pool is rebuilt for each card, so the allowed check sees cards added
                    // earlier in the same box. It leaves out Mystery Box itself and any card for
                    // which Curses.Of returns something.
                    var pool = CardManager.cards.Values
                        .Where(x => x.enabled
                            && x.cardInfo != null
                            && x.cardInfo.name != Card.name
                            && Curses.Of(x.cardInfo) == null
                            && ModdingUtils.Utils.Cards.instance.PlayerIsAllowedCard(player, x.cardInfo))
                        .Select(x => x.cardInfo)
                        .ToList();

                    if (pool.Count == 0)
                    {
                        LanroRex.Log.LogInfo($"Mystery Box: nothing player {player.playerID} can get");
                        // This leaves only the current box's loop. That box stays counted as
                        // opened.
                        break;
                    }

                    var picked = Draw(pool);

                    LanroRex.Log.LogInfo($"Mystery Box: player {player.playerID} gets {picked.cardName}");
                    ModdingUtils.Utils.Cards.instance.AddCardToPlayer(player, picked, false, "MB", 0f, 0f, true);
                    yield return new WaitForSecondsRealtime(0.1f);
                }
            }
        }

        // weighted by each card's relative rarity
        private static CardInfo Draw(List<CardInfo> pool)
        {
            // A rarity with no data weighs 1. For weights 1 and 0.25, the sum is 1.25. A pick of
            // 1.1 stays at 0.1 after the first card, then drops to -0.15, so the second card is
            // returned.
            var weights = pool.Select(c => RarityUtils.GetRarityData(c.rarity)?.relativeRarity ?? 1f).ToList();
            var pick = Random.Range(0f, weights.Sum());

            for (var i = 0; i < pool.Count; i++)
            {
                pick -= weights[i];
                if (pick < 0f) return pool[i];
            }
            // This is reached when the subtraction never goes below zero, such as a pick equal to
            // the full sum.
            return pool[pool.Count - 1];
        }
    }
}
