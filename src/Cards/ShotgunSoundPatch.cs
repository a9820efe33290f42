using HarmonyLib;
using UnityEngine;

namespace LanroRex.Cards
{
    // Swaps the gun's firing sound for the shotgun boom while the
    // Actual Shotgun sits on the player, unless Ninja also does.
    [HarmonyPatch(typeof(SoundImplementation.SoundGun), "PlayShot")]
    internal static class ShotgunSoundPatch
    {
        /// <summary>
        /// Built once to read the private parentGun field.
        /// </summary>
        private static readonly AccessTools.FieldRef<SoundImplementation.SoundGun, Gun>
            ParentGun = AccessTools.FieldRefAccess<SoundImplementation.SoundGun, Gun>("parentGun");

        private static bool Prefix(SoundImplementation.SoundGun __instance)
        {
            var gun = ParentGun(__instance);
            // Returning true keeps the original shot sound. Returning false replaces it with the
            // boom.
            if (ActualShotgun.Of(gun) == null || Ninja.Of(gun) != null) return true;

            Sounds.Play(Sounds.Shotgun, gun.transform.position,
                Random.Range(0.95f, 1.05f), 0.9f);
            return false;
        }
    }
}
