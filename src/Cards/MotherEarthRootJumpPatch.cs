/*
 * Harmony prefix that skips PlayerJump.Jump while the player's MotherEarthMono reports Rooted;
 * players without that component jump normally.
 */
using HarmonyLib;
using UnityEngine;

namespace LanroRex.Cards
{
    [HarmonyPatch(typeof(PlayerJump), nameof(PlayerJump.Jump))]
    internal static class MotherEarthRootJumpPatch
    {
        private static bool Prefix(PlayerJump __instance)
        {
            var p = __instance.GetComponent<MotherEarthMono>();
            return p == null || !p.Rooted;
        }
    }
}
