/*
 * Sandbox-only debug keys, added by the plugin when the config allows. On each frame when the dev
 * console is not taking input, it finds the local, living, non-minion player and acts on key
 * presses. The keys give a LanroRex card, remove all cards, spawn a pinned dummy through Minions
 * or spawn a fighting AI bot.
 */
using System.Linq;
using ModdingUtils.AIMinion;
using ModdingUtils.AIMinion.Extensions;
using Photon.Pun;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;

namespace LanroRex
{
    public class TestTools : MonoBehaviour
    {
        private static readonly KeyCode[] CardKeys =
        {
            KeyCode.F1, KeyCode.F2, KeyCode.F3, KeyCode.F4, KeyCode.F5,
            KeyCode.F6, KeyCode.F7, KeyCode.F8,
        };

        private static bool InSandbox =>
            GM_Test.instance != null && GM_Test.instance.gameObject.activeInHierarchy;

        private void Update()
        {
            if (!InSandbox || DevConsole.isTyping)
            {
                return;
            }

            Player player = PlayerManager.instance.players.FirstOrDefault(
                p => p.data.view.IsMine && !p.data.dead
                    && !p.data.GetAdditionalData().isAIMinion);
            if (player == null)
            {
                return;
            }

            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            for (int i = 0; i < CardKeys.Length; i++)
            {
                // Shift raises the index by eight, so Shift+F1 picks TestCards[8], and keys past
                // the end of TestCards do nothing.
                int test = i + (shift ? CardKeys.Length : 0);
                if (test < LanroRex.TestCards.Length && Input.GetKeyDown(CardKeys[i]))
                {
                    CardInfo card = LanroRex.TestCards[test]();
                    // The card is null until its BuildCard callback has run.
                    if (card != null)
                    {
                        LanroRex.Log.LogInfo(
                            $"Test: giving {card.cardName} to player {player.playerID}");
                        ModdingUtils.Utils.Cards.instance.AddCardToPlayer(player, card, false, "", 0f, 0f, true);
                    }
                }
            }

            if (Input.GetKeyDown(KeyCode.F9))
            {
                LanroRex.Log.LogInfo("Test: removing all cards");
                ModdingUtils.Utils.Cards.instance.RemoveAllCardsFromPlayer(player, true);
            }

            if (Input.GetKeyDown(KeyCode.F10))
            {
                LanroRex.Log.LogInfo("Test: spawning a dummy");
                Vector3 at = player.transform.position + Vector3.right * 6f;
                // The dummy goes on the next team ID, so it is not on the player's team, and it is
                // held 6 units to the player's right.
                Minions.Spawn(player, player.teamID + 1, player.data.maxHealth,
                    () => at, null);
            }

            if (Input.GetKeyDown(KeyCode.F11))
            {
                LanroRex.Log.LogInfo("Test: spawning a bot");
                // Unlike the dummy, this bot keeps its AI, fights at lethal skill and is not
                // pinned.
                AIMinionHandler.CreateAIWithStats(
                    true,
                    player.playerID,
                    player.teamID + 1,
                    PhotonNetwork.LocalPlayer.ActorNumber,
                    AIMinionHandler.AISkill.Lethal,
                    AIMinionHandler.AIAggression.High,
                    AIMinionHandler.AI.On);
            }
        }
    }
}
