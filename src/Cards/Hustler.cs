/*
 * Hustler trades a lasting 12% cut to health and gun damage for one random Epic per copy held. The
 * host pays out at the end of each pick phase, or right after the card is added in the sandbox,
 * through LendPending, which compares the copies a player holds with a per-player payout count
 * kept in PaidOut and cleared at game start. Each Epic is added on the host, passed to
 * MainCharacterSyndrome.Lend and announced to every client by RPC.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ModdingUtils.Extensions;
using LanroRex.Art;
using Photon.Pun;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    public class Hustler : ChaosCard
    {
        public static CardInfo Card;

        /// <summary>
        /// Player ID to how many copies have already been paid with an Epic, so a repeat call gives
        /// only the missing ones.
        /// </summary>
        private static readonly Dictionary<int, int> PaidOut = new Dictionary<int, int>();
        /// <summary>
        /// Players whose LendPending is running; a second call for the same player exits instead of
        /// paying twice.
        /// </summary>
        private static readonly HashSet<int> Lending = new HashSet<int>();

        protected override string GetTitle() => "Hustler";

        protected override string GetDescription()
            => "Get a random Epic for the next fight. The cost stays for good.\n<color=#FFD24A>Combo with 3 Hustlers</color>";

        protected override GameObject GetCardArt() => CardArt.Template<HustlerArt>("Hustler art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Epic", "Random", local: true),
            Stat("HP", "-12%", local: false),
            Stat("Damage", "-12%", local: false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // 0.88 on both is the 12% reduction listed in the stats.
            statModifiers.health = 0.88f;
            gun.damage = 0.88f;
        }

        private static bool IsHost => PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode;

        // Host only, since it adds a card. InSandbox so it works even without real pick phases.
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            if (TestTools.InSandbox && IsHost) LanroRex.Instance.StartCoroutine(LendPending(player));
            Combos.MergeSoon(player);
        }

        internal static IEnumerator OnGameStart(IGameModeHandler gm)
        {
            PaidOut.Clear();
            yield break;
        }

        internal static IEnumerator OnPickEnd(IGameModeHandler gm)
        {
            if (!IsHost) yield break;
            // Iterates a copy of the list, finishing one player's grants before starting the next.
            foreach (var player in PlayerManager.instance.players.ToList()) yield return LendPending(player);
        }

        private static IEnumerator LendPending(Player player)
        {
            // The copies are counted one frame after the call, not in the frame it starts.
            yield return null;
            if (player == null || !Lending.Add(player.playerID)) yield break;
            // The finally frees the guard when the loop ends or an exception escapes.
            try
            {
                var copies = Count(player, Card);
                // Clamping lowers the record when fewer copies are held now, so copies gained
                // later are paid again: 2 recorded with 1 held becomes 1.
                var paid = Mathf.Min(PaidOut.TryGetValue(player.playerID, out var p) ? p : 0, copies);
                PaidOut[player.playerID] = paid;

                while (paid < copies)
                {
                    // Refetched every time, since the last card given may change it.
                    var pool = MainCharacterSyndrome.Pool(player, "Epic");
                    // Counted before the empty-pool check, so a copy with no Epic to give is still
                    // marked paid and never retried: 3 copies, 1 paid, empty pool both times gives
                    // nothing and records 3.
                    PaidOut[player.playerID] = ++paid;
                    if (pool.Count == 0)
                    {
                        LanroRex.Log.LogInfo($"Hustler: no Epic player {player.playerID} can get");
                        continue;
                    }

                    var epic = pool[Random.Range(0, pool.Count)];
                    LanroRex.Log.LogInfo($"Hustler: player {player.playerID} gets {epic.cardName} for a point");
                    ModdingUtils.Utils.Cards.instance.AddCardToPlayer(player, epic, false, "Hu", 0f, 0f, true);
                    MainCharacterSyndrome.Lend(player, epic);
                    NetworkingManager.RPC(typeof(Hustler), nameof(RPCA_Hustled), player.playerID, epic.cardName);
                    yield return new WaitForSecondsRealtime(0.4f);
                }
            }
            finally { Lending.Remove(player.playerID); }
        }

        [UnboundRPC]
        private static void RPCA_Hustled(int playerId, string cardName)
        {
            var player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            // Runs on each client; an unknown player ID shows nothing.
            if (player != null) global::UnboundLib.Unbound.BuildInfoPopup($"<color=#C77DFF>{Loc.F("{0} hustled an Epic: {1}!", Effects.Curses.Name(player), Loc.T(cardName))}</color>");
        }
    }
}
