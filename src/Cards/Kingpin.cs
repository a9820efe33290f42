/*
 * Lends random Epic cards to holders of this card, one per copy, for each coming fight. Game-mode
 * hooks drive the cycle on the host: OnPickStart calls MainCharacterSyndrome.TakeBack and clears
 * the record, OnPickEnd and OnPointEnd call LendAll, and OnBattleStart announces what was lent.
 * LendAll waits for MainCharacterSyndrome.Settled on each holder, then Lend draws from
 * MainCharacterSyndrome.Pool, adds the card, registers it through MainCharacterSyndrome.Lend and
 * notes its name in ThisPoint. In the sandbox, OnAddCard lends one card a frame later and
 * announces it at once, without registering it.
 */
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
    /// <summary>Every fight, each copy of the card lends its holder a random Epic for that fight; the host takes
    /// the lent cards back when the next pick starts. The card itself is only handed out by a combo.</summary>
    public class Kingpin : ChaosCard
    {
        public static CardInfo Card;

        /// <summary>
        /// Card names lent since the last clear, keyed by playerID. Only OnBattleStart reads it. It
        /// is cleared at game start, at pick start and after the announcement.
        /// </summary>
        private static readonly Dictionary<int, List<string>> ThisPoint = new Dictionary<int, List<string>>();

        protected override string GetTitle()
        {
            return "Kingpin";
        }

        protected override string GetDescription()
        {
            return "Secret combo! Every fight, get a random Epic for that fight.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<Art.KingpinArt>("Kingpin art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return ChaosCard.ModdedRarity("Epic", CardInfo.Rarity.Rare);
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.EvilPurple;
        }

        // Not in the normal draw: only the combo hands it out.
        public override bool GetEnabled()
        {
            return false;
        }

        protected override CardInfoStat[] CardStats()
        {
            return new CardInfoStat[]
            {
                ChaosCard.Stat("Epic every fight", "Random", positive: true),
                ChaosCard.Stat("HP", "+36%", positive: true),
                ChaosCard.Stat("Damage", "+36%", positive: true),
            };
        }

        public override void SetupCard(
            CardInfo cardInfo,
            Gun gun,
            ApplyCardStats cardStats,
            CharacterStatModifiers statModifiers)
        {
            statModifiers.health = 1.36f;
            gun.damage = 1.36f;
        }

        /// <summary>
        /// Every lending and taking-back step checks this, so those steps run only on the master
        /// client or offline.
        /// </summary>
        private static bool IsHost => PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode;

        // Sandbox only: one Epic is lent right away.
        public override void OnAddCard(
            Player player,
            Gun gun,
            GunAmmo gunAmmo,
            CharacterData data,
            HealthHandler health,
            Gravity gravity,
            Block block,
            CharacterStatModifiers characterStats)
        {
            if (TestTools.InSandbox && IsHost)
            {
                // This runs on the mod's instance rather than on the card, because LendOne has to
                // yield across frames.
                LanroRex.Instance.StartCoroutine(LendOne(player));
            }
        }

        // Next frame, once the card itself has been applied.
        private static IEnumerator LendOne(Player player)
        {
            yield return null;

            yield return Lend(player, 1, sandbox: true);
        }

        // A new game starts with no cuts on record.
        internal static IEnumerator OnGameStart(IGameModeHandler gm)
        {
            ThisPoint.Clear();

            yield break;
        }

        internal static IEnumerator OnPointEnd(IGameModeHandler gm)
        {
            // Lends here as well as after a pick, through the same LendAll.
            yield return LendAll();
        }

        // Before the cards are picked, the host takes every lent card back.
        internal static IEnumerator OnPickStart(IGameModeHandler gm)
        {
            if (IsHost)
            {
                MainCharacterSyndrome.TakeBack();
                ThisPoint.Clear();
            }

            yield break;
        }

        // After the pick, lend again for the coming fight.
        internal static IEnumerator OnPickEnd(IGameModeHandler gm)
        {
            yield return LendAll();
        }

        private static IEnumerator LendAll()
        {
            if (!IsHost || Card == null)
            {
                yield break;
            }

            // Iterates a copy of the list, because the loop yields between players and the live
            // list must not change mid-enumeration.
            foreach (Player player in PlayerManager.instance.players.ToList())
            {
                if (player == null)
                {
                    continue;
                }

                // Stacked copies each cut their own Epic.
                int copies = Count(player, Card);

                if (copies > 0)
                {
                    // Lending waits until Settled finishes for this player.
                    yield return MainCharacterSyndrome.Settled(player);

                    yield return Lend(player, copies, sandbox: false);
                }
            }
        }

        private static IEnumerator Lend(Player player, int copies, bool sandbox)
        {
            // With 2 copies there are two draws, 0.25 s of real time apart. The loop also stops if
            // the player object is destroyed between draws.
            for (int i = 0; i < copies && player != null; i++)
            {
                List<CardInfo> epics = MainCharacterSyndrome.Pool(player, "Epic");

                if (epics.Count == 0)
                {
                    LanroRex.Log.LogInfo($"Kingpin: no Epic player {player.playerID} can get");
                    // An empty pool ends the whole loop, so any remaining copies lend nothing this
                    // time.
                    yield break;
                }

                // The int overload of Random.Range excludes its upper bound, so the index stays
                // within 0..Count-1.
                CardInfo sticky = epics[Random.Range(0, epics.Count)];

                LanroRex.Log.LogInfo($"Kingpin: player {player.playerID} gets {sticky.cardName} for a point");
                ModdingUtils.Utils.Cards.instance.AddCardToPlayer(player, sticky, false, "Ki", 0f, 0f, true);

                if (sandbox)
                {
                    // The sandbox path only announces the card. It is neither passed to
                    // MainCharacterSyndrome.Lend nor recorded in ThisPoint.
                    NetworkingManager.RPC(typeof(Kingpin), nameof(RPCA_Cut), player.playerID, sticky.cardName);
                }
                else
                {
                    MainCharacterSyndrome.Lend(player, sticky);

                    // A player's list is created on their first lend since the last clear.
                    if (!ThisPoint.TryGetValue(player.playerID, out List<string> cut))
                    {
                        ThisPoint[player.playerID] = cut = new List<string>();
                    }

                    cut.Add(sticky.cardName);
                }

                // Realtime waiting keeps the spacing independent of Unity's time scale.
                yield return new WaitForSecondsRealtime(0.25f);
            }
        }

        // When the fight starts, everyone is shown each player's cuts for it.
        internal static IEnumerator OnBattleStart(IGameModeHandler gm)
        {
            if (IsHost)
            {
                // One RPC per player, with all that player's lent names joined by ", ".
                foreach (System.Collections.Generic.KeyValuePair<int, System.Collections.Generic.List<string>> cut in ThisPoint)
                {
                    NetworkingManager.RPC(
                        typeof(Kingpin),
                        nameof(RPCA_Cut),
                        cut.Key,
                        string.Join(", ", cut.Value));
                }

                // Clearing after sending makes each fight's cuts show only once.
                ThisPoint.Clear();
            }

            yield break;
        }

        [UnboundRPC]
        private static void RPCA_Cut(int playerId, string cardNames)
        {
            Player subject = PlayerManager.instance.players.Find(p => p.playerID == playerId);

            if (subject != null)
            {
                // The joined names are split on ", " so that each one passes through Loc.T
                // separately. For example, "A, B" becomes Loc.T("A") and Loc.T("B"), which are
                // joined again for the popup.
                Unbound.BuildInfoPopup(
                    "<color=#C77DFF>"
                    + Loc.F(
                        "Kingpin {0}'s cut this fight: {1}",
                        Curses.Name(subject),
                        string.Join(", ", cardNames.Split(new[] { ", " }, System.StringSplitOptions.None).Select(Loc.T)))
                    + "</color>");
            }
        }
    }
}
