/*
 * Ties a holder's damage and reload multipliers to how much larger their magazine is than one
 * bullet. ExtraAmmo reads the gun's stored size through RevolverAmmoPatch, and the postfix scales
 * GunAmmo.ReloadTime by ReloadFor.
 */
using HarmonyLib;
using LanroRex.Art;
using UnityEngine;

namespace LanroRex.Cards
{
    public class OneIsEnough : ChaosCard
    {
        public static CardInfo Card;
        public const float DamagePerAmmo = 0.3f;
        public const float ReloadPerAmmo = 0.15f;

        protected override string GetTitle() { return "One is Enough"; }
        protected override string GetDescription() { return "Your magazine holds 1 bullet. Each extra ammo makes it hit harder and reload slower."; }
        protected override GameObject GetCardArt() { return CardArt.Template<OneIsEnoughArt>("One is Enough art"); }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Uncommon; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.FirepowerYellow; }

        protected override CardInfoStat[] CardStats()
        {
            return new[] { Stat("DMG per extra ammo", "+30%", good: true), Stat("Ammo", "1 only"), Stat("Reload per extra ammo", "+15%") };
        }

        public static int ExtraAmmo(Player player)
        {
            if (player == null || Count(player, Card) == 0)
            {
                return 0;
            }
            Gun gun = player.data.weaponHandler != null ? player.data.weaponHandler.gun : null;
            GunAmmo gunAmmo = gun != null ? gun.GetComponentInChildren<GunAmmo>() : null;
            // A stored size of 4 gives 3 extra, so DamageFor is 1.9 and ReloadFor 1.45; sizes
            // below 1 clamp to 0.
            return gunAmmo != null ? Mathf.Max(0, RevolverAmmoPatch.StoredSize(gunAmmo) - 1) : 0;
        }

        public static float DamageFor(Player player)
        {
            return 1f + DamagePerAmmo * ExtraAmmo(player);
        }

        public static float ReloadFor(Player player)
        {
            return 1f + ReloadPerAmmo * ExtraAmmo(player);
        }
    }

    [HarmonyPatch(typeof(GunAmmo), "ReloadTime")]
    internal static class OneIsEnoughReloadTimePatch
    {
        private static void Postfix(GunAmmo __instance, ref float __result)
        {
            // The owner is found through the parent Gun; without a gun or player the reload time
            // is unchanged.
            Gun gun = __instance.GetComponentInParent<Gun>();
            if (gun != null && gun.player != null)
            {
                __result *= OneIsEnough.ReloadFor(gun.player);
            }
        }
    }
}
