/*
 * Harmony prefix on GunAmmo.Shoot: returning false skips it, so a gun whose player holds any Boxer
 * copy spends no ammo.
 */
using HarmonyLib;
using UnityEngine;

namespace LanroRex.Cards
{
    // A Boxer's gun does not spend ammo.
    [HarmonyPatch(typeof(GunAmmo), "Shoot")]
    internal static class BoxerAmmoPatch
    {
        private static bool Prefix(GunAmmo __instance)
        {
            var gun = __instance.GetComponentInParent<Gun>();
            return gun == null || gun.player == null || ChaosCard.Count(gun.player, Boxer.Card) == 0;
        }
    }
}
