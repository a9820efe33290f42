/*
 * A Harmony postfix on Gun.BulletInit that finds the shooting player's BandagesMono and calls
 * Interrupt, so firing restarts the wait before healing.
 */
using HarmonyLib;

namespace LanroRex.Cards
{
    /// <summary>
    /// Shooting counts as doing something.
    /// </summary>
    [HarmonyPatch(typeof(Gun), nameof(Gun.BulletInit))]
    internal static class BandagesShotPatch
    {
        private static void Postfix(Gun __instance)
        {
            BandagesMono mono = __instance.player != null ? __instance.player.GetComponent<BandagesMono>() : null;
            if (mono != null) mono.Interrupt();
        }
    }
}
