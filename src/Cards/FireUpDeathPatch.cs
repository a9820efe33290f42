using HarmonyLib;
using UnityEngine;

namespace LanroRex.Cards
{
    // Kill attribution: the killer is read in a prefix, before the death is handled.
    [HarmonyPatch(typeof(HealthHandler), "RPCA_Die")]
    internal static class FireUpDeathPatch
    {
        /// <summary>
        /// A prefix, so lastSourceOfDamage is read before the death is processed.
        /// </summary>
        private static void Prefix(HealthHandler __instance)
        {
            Check(__instance);
        }

        // Shared by the RPCA_Die and RPCA_Die_Phoenix prefixes.
        internal static void Check(HealthHandler health)
        {
            Player victim = health.GetComponent<Player>();
            // Only the victim's own client reports, and only for a living player in play, so one
            // death is never counted per client or twice.
            if (victim == null || !victim.data.view.IsMine || !victim.data.isPlaying || victim.data.dead)
            {
                return;
            }
            FireUp.OnDeath(victim);
            ApexPredator.OnDeath(victim);
            Nuke.OnDeath(victim);
        }
    }

    [HarmonyPatch(typeof(HealthHandler), "RPCA_Die_Phoenix")]
    internal static class FireUpPhoenixPatch
    {
        private static void Prefix(HealthHandler __instance)
        {
            FireUpDeathPatch.Check(__instance);
        }
    }
}
