/*
 * Harmony postfix on ProjectileHit.RPCA_DoHit. When an unblocked glove projectile hits a living
 * player who is not its owner, it arms a BoxerSlamWatch on the victim, which then watches for a
 * wall slam.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnboundLib;

namespace LanroRex.Cards
{
    [HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.RPCA_DoHit))]
    internal static class BoxerHitPatch
    {
        private static void Postfix(ProjectileHit __instance, int viewID, bool wasBlocked)
        {
            if (wasBlocked || viewID == -1) return;
            if (__instance.GetComponent<BoxerGlove>() == null) return;
            var view = PhotonView.Find(viewID);
            var victim = view != null ? view.GetComponent<Player>() : null;
            if (victim == null || victim.data.dead || victim == __instance.ownPlayer) return;
            victim.gameObject.GetOrAddComponent<BoxerSlamWatch>().Arm();
        }
    }
}
