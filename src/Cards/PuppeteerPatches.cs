/*
 * Hooks game methods with Harmony so Puppeteer's clones fit into the minion, death, revive and
 * block systems. Minion IDs from AIMinionHandler are pushed above every player ID, every clone ID
 * and the last ID handed out, and each minion set up is passed to PuppeteerClones. A dying clone
 * is made to explode, and a dying local owner with clones has them killed a frame later. Clones
 * revive only while PuppeteerClones.Waking is set, and a clone owned by this machine can block
 * only inside the window the show writes into PuppeteerClones.BlockWindow.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using ModdingUtils.AIMinion;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Extensions;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnboundLib.Utils;
using UnityEngine;

namespace LanroRex.Cards
{
    [HarmonyPatch]
    internal static class PuppeteerMinionIdPatch
    {
        /// <summary>
        /// Last ID this postfix returned, kept so two calls in a row never yield the same ID; Reset
        /// puts it back to -1.
        /// </summary>
        private static int _last = -1;
        private static MethodBase TargetMethod()
            => AccessTools.Method(typeof(AIMinionHandler), "GetNextMinionID");
        private static void Postfix(ref int __result)
        {
            // Example: players 0 and 1, highest clone ID 3, _last 2 and an original result of 2
            // give max(2, max(4, 3)) = 4, which then becomes _last. With no players the player
            // part is -1.
            var highest = PlayerManager.instance.players.Where(p => p != null).Select(p => p.playerID)
                .DefaultIfEmpty(-1).Max();
            highest = Mathf.Max(highest, PuppeteerClones.HighestId());
            __result = Mathf.Max(__result, Mathf.Max(highest + 1, _last + 1));
            _last = __result;
        }
        internal static void Reset() => _last = -1;
    }

    [HarmonyPatch]
    internal static class PuppeteerMinionSetupPatch
    {
        private static MethodBase TargetMethod()
            => AccessTools.Method(typeof(AIMinionHandler), "RPCA_SetupAI");
        private static void Postfix(int viewID, int spawnerPlayerID, bool activeNow)
        {
            // Errors are logged here rather than thrown out of the setup RPC.
            try { PuppeteerClones.OnMinionSetUp(viewID, spawnerPlayerID, activeNow); }
            catch (Exception e) { LanroRex.Log.LogError($"Puppeteer: {e}"); }
        }
    }

    [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.RPCA_Die))]
    internal static class PuppeteerDeathPatch
    {
        private static void Prefix(HealthHandler __instance)
        {
            try
            {
                var player = __instance.GetComponent<Player>();
                // Players not in play or already dead are ignored, so a repeated die call does
                // nothing here. The prefix returns nothing, so the original RPCA_Die still runs
                // after it in every case.
                if (player == null || !player.data.isPlaying || player.data.dead) { return; }
                if (PuppeteerClones.IsClone(player)) { PuppeteerClones.Explode(player); return; }
                // Only the owning machine starts the clone kill, and KillAll sends each clone's
                // death to all machines.
                if (player.data.view.IsMine && PuppeteerClones.Of(player).Count > 0)
                {
                    // A frame later, so the owner's own death goes through first.
                    LanroRex.Instance.ExecuteAfterFrames(1, () => PuppeteerShow.KillAll(player));
                }
            }
            catch (Exception e) { LanroRex.Log.LogError($"Puppeteer: {e}"); }
        }
    }

    [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.Revive))]
    internal static class PuppeteerRevivePatch
    {
        // Clones only come back while the show is waking them.
        private static bool Prefix(HealthHandler __instance)
        {
            var player = __instance.GetComponent<Player>();
            // Returning false skips the original Revive, so a clone stays dead unless a wake is in
            // progress; non-clones always revive.
            return PuppeteerClones.Waking || !PuppeteerClones.IsClone(player);
        }
        // In the sandbox, a fully revived owner starts the show again.
        private static void Postfix(HealthHandler __instance, bool isFullRevive)
        {
            var player = __instance.GetComponent<Player>();
            // Only the owner's machine restarts, and only for a Puppeteer holder; Start itself
            // drops calls within 2.5s of the last accepted one.
            if (isFullRevive && TestTools.InSandbox && player != null && !PuppeteerClones.IsClone(player)
                && player.data.view.IsMine && ChaosCard.Count(player, Puppeteer.Card) > 0)
            {
                LanroRex.Instance.ExecuteAfterSeconds(0.5f, () => PuppeteerShow.Start(player));
            }
        }
    }

    [HarmonyPatch(typeof(Block), nameof(Block.TryBlock))]
    internal static class PuppeteerBlockPatch
    {
        // Clones the local machine owns block only inside their blocking window.
        private static bool Prefix(Block __instance)
        {
            var player = __instance.GetComponent<Player>();
            // Non-clones and clones owned by other machines run TryBlock as usual; for a local
            // clone, a missing or expired window skips the block.
            if (!PuppeteerClones.IsClone(player) || !player.data.view.IsMine) { return true; }
            return PuppeteerClones.BlockWindow.TryGetValue(player.data.view.ViewID, out var window)
                && Time.time < window;
        }
    }
}
