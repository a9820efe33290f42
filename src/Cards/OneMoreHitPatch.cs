using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LanroRex.Cards;

// ProjectileHit.RPCA_DoHit runs on every peer with the same viewID, so every peer marks
// the bullet once it has hit an enemy.
[HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.RPCA_DoHit))]
static class OneMoreHitPatch
{
    static void Postfix(ProjectileHit __instance, int viewID, bool wasBlocked)
    {
        OneMoreBullet marker = __instance.GetComponent<OneMoreBullet>();
        Player owner = __instance.ownPlayer;
        if (marker == null || owner == null || wasBlocked || viewID == -1)
        {
            return;
        }
        PhotonView view = PhotonNetwork.GetPhotonView(viewID);
        Player victim = view != null ? view.GetComponent<Player>() : null;
        // Blocked hits, teammates and objects without a Player leave it unset.
        if (victim != null && victim.teamID != owner.teamID)
        {
            marker.HitEnemy = true;
        }
    }
}
