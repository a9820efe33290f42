/*
 * Gives each holder of the card an extra pick after every pick phase, limited to Rare-or-rarer
 * cards. At pick end the host builds a list with one player id per copy held and broadcasts it.
 * Every client waits up to 30 s for that plan, then runs the extra picks one after another. During
 * each pick, _handOf names the picker, and the validation function added in Register filters that
 * player's cards through Eligible. OnGameStart and OnPickStart clear this shared state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;
using ModdingUtils.Utils;

namespace LanroRex.Cards
{
    public class ChaosEngine : ChaosCard
    {
        public static CardInfo Card;

        // the plan for this round's pick phase, shared by all
        private static int[] _plan;

        // the hand (by player id) of the round being built right now, -1 for nobody's
        private static int _handOf = -1;

        protected override string GetTitle() { return "Chaos Engine"; }
        protected override string GetDescription() { return "Every pick phase, won or lost, you get an extra pick: Rare or rarer, from any pack."; }
        protected override GameObject GetCardArt() { return CardArt.Template<Art.ChaosEngineArt>("Chaos Engine art"); }
        protected override CardInfo.Rarity GetRarity() { return ChaosCard.ModdedRarity("Legendary", CardInfo.Rarity.Rare); }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.EvilPurple; }
        protected override CardInfoStat[] CardStats()
        {
            return new[]
            {
                Stat("Every pick phase", "+1 Rare+ pick", true),
            };
        }

        /// <summary>
        /// Offline mode counts as host, so the plan is still built in single-player.
        /// </summary>
        private static bool IsHost { get { return PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode; } }

        internal static void Register()
        {
            ModdingUtils.Utils.Cards.instance.AddCardValidationFunction(Allowed);
        }

        // the extra pick may only offer Rare or rarer cards
        private static bool Allowed(Player player, CardInfo card)
        {
            // Outside an extra pick, or for any other player, cards are not restricted.
            if (_handOf < 0 || player == null || player.playerID != _handOf) return true;
            return Eligible(card);
        }

        // is this the player currently being dealt their extra pick?
        internal static bool IsEngineHand(Player player)
        {
            return player != null && _handOf == player.playerID;
        }

        internal static IEnumerator OnGameStart(IGameModeHandler gm)
        {
            _plan = null;
            _handOf = -1;
            yield break;
        }

        internal static IEnumerator OnPickStart(IGameModeHandler gm)
        {
            // Clearing the plan here makes OnPickEnd wait for a fresh one from the host.
            _plan = null;
            yield break;
        }

        internal static IEnumerator OnPickEnd(IGameModeHandler gm)
        {
            if (Card == null) yield break;

            if (IsHost)
            {
                // one entry per Chaos Engine stack held
                var order = new List<int>();
                // Example: if player 0 holds two copies and player 1 holds one, the plan is [0, 0,
                // 1], in PlayerManager order.
                foreach (var p in PlayerManager.instance.players.ToList())
                    for (int i = Count(p, Card); i > 0; i--) order.Add(p.playerID);

                NetworkingManager.RPC(typeof(ChaosEngine), nameof(RPCA_Plan), order.ToArray());
            }

            float waited = 0f;
            var waitKey = new object();
            // Unscaled time keeps the 30 s limit independent of the game's time scale. The wait
            // notice is refreshed every frame under one key.
            while (_plan == null && waited < 30f)
            {
                NetWait.ForHost(waitKey);
                yield return null;
                waited += Time.unscaledDeltaTime;
            }
            NetWait.Hide(waitKey);

            var picks = _plan;
            _plan = null; // consume, so a stale plan can't replay the next round
            if (picks == null)
            {
                LanroRex.Log.LogWarning("Chaos Engine: no word from the host after 30 s, going on without extra picks");
                yield break;
            }
            if (waited > 2f) LanroRex.Log.LogWarning("Chaos Engine: waited " + waited.ToString("0.0") + " s for the host");

            // Each extra pick finishes before the next one begins.
            foreach (var playerId in picks)
                yield return ExtraPick(playerId);
        }

        [UnboundRPC]
        private static void RPCA_Plan(int[] playerIds)
        {
            _plan = playerIds;
        }

        // a full pick for one player, out of turn
        private static IEnumerator ExtraPick(int playerId)
        {
            var player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            if (player == null) yield break;

            LanroRex.Log.LogInfo("Chaos Engine: player " + playerId + " gets an extra pick");
            // _handOf is set before any card is dealt so that Allowed filters the offer. The
            // finally block resets it so the filter does not carry into ordinary picks.
            _handOf = playerId;
            try
            {
                Unbound.BuildInfoPopup("<color=#C77DFF>" + Loc.F("Chaos Engine: {0} gets an extra pick!", Effects.Curses.Name(player)) + "</color>");
                // The pick is wrapped in the same PlayerPickStart and PlayerPickEnd hooks that a
                // normal pick triggers.
                yield return GameModeManager.TriggerHook("PlayerPickStart");
                CardChoiceVisuals.instance.Show(playerId, true);
                yield return CardChoice.instance.DoPick(1, playerId, PickerType.Player);
                yield return new WaitForSecondsRealtime(0.1f);
                yield return GameModeManager.TriggerHook("PlayerPickEnd");
            }
            finally
            {
                _handOf = -1;
            }
        }

        // not itself, not a curse, and Rare or rarer
        private static bool Eligible(CardInfo card)
        {
            // The card excludes itself by name.
            if (card == null || Card == null || card.name == Card.name) return false;
            if (card.GetComponent<Curse>() != null) return false;
            // Any category whose name contains "curse", in any case, also rules a card out.
            if (card.categories != null && card.categories.Any(c => c != null && c.name.ToLower().Contains("curse"))) return false;
            // A card passes when its relativeRarity is at most Rare's. The 0.0001 margin keeps
            // Rare itself in despite float error.
            return RarityLib.Utils.RarityUtils.GetRarityData(card.rarity).relativeRarity <=
                   RarityLib.Utils.RarityUtils.GetRarityData(CardInfo.Rarity.Rare).relativeRarity + 0.0001f;
        }
    }
}
