/*
 * A Harmony prefix and postfix around HealthHandler.DoDamage: the prefix stores the health before
 * the hit in __state, and the postfix passes the HP drop to the HaymakerMono on the same object.
 */
using HarmonyLib;
using UnityEngine;

namespace LanroRex.Cards
{
    // Fills the Haymaker meter from the HP actually lost, capped at the incoming damage.
    [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.DoDamage))]
    internal static class HaymakerDamagePatch
    {
        private static void Prefix(HealthHandler __instance, out float __state)
        {
            CharacterData data = __instance.GetComponent<CharacterData>();
            __state = data != null ? data.health : 0f;
        }

        private static void Postfix(HealthHandler __instance, Vector2 damage, float __state)
        {
            HaymakerMono haymaker = __instance.GetComponent<HaymakerMono>();
            CharacterData data = __instance.GetComponent<CharacterData>();
            if (haymaker == null || data == null) return;

            // For example, health 100 before and 70 after, with a damage vector of magnitude 25,
            // gives Clamp(30, 0, 25) = 25. A rise in health gives 0.
            float dealt = Mathf.Clamp(__state - data.health, 0f, damage.magnitude);
            haymaker.Fill(dealt);
        }
    }
}
