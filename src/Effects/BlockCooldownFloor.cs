/*
 * Clamps the block cooldown from below. At game start the host, or an offline game, sends its
 * configured minimum to every client, and each client stores it in Floor. A postfix on
 * Block.Cooldown, set to run late among patches, then raises any smaller result to that value.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Effects
{
    // A lower limit on the block cooldown, so nothing can shorten it below the floor.
    // Host computed, every client applied.
    [HarmonyPatch(typeof(Block), nameof(Block.Cooldown))]
    [HarmonyPriority(Priority.Last)]
    static class BlockCooldownFloor
    {
        internal static float Floor = 1.2f;

        static void Postfix(ref float __result)
        {
            // A floor of 0 turns the clamp off. With a floor of 1.2, a result of 0.8 becomes 1.2,
            // while 2.0 is left as it is.
            if (Floor > 0f && __result < Floor) __result = Floor;
        }

        internal static IEnumerator OnGameStart(IGameModeHandler gm)
        {
            // Only one machine sends, so every client ends up with the same value.
            if (PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode)
                NetworkingManager.RPC(typeof(BlockCooldownFloor), nameof(RPCA_SetFloor), LanroRex.MinBlockCooldown);
            yield break;
        }

        [UnboundRPC]
        static void RPCA_SetFloor(float floor)
        {
            // A negative value is stored as 0, which disables the clamp.
            Floor = Mathf.Max(0f, floor);
            LanroRex.Log.LogInfo($"Block cooldown floor: {Floor:F2} s");
        }
    }
}
