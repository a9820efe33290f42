/*
 * Defines the Railgun card, which slows the fire rate and, through a Harmony prefix on
 * GunAmmo.Shoot, keeps holders from spending ammo.
 */
using HarmonyLib;
using UnityEngine;

namespace LanroRex.Cards
{
    public class Railgun : ChaosCard
    {
        public static CardInfo Card;
        protected override string GetTitle() => "Railgun";
        protected override string GetDescription() => "You never reload, but you fire very slowly.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.RailgunArt>("Railgun art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.TechWhite;
        protected override CardInfoStat[] CardStats() => new[] {
            Stat("Ammo", "Infinite", true), Stat("ATKSPD", "-150%", false) };
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // 2.5 is the multiplier shown as -150% ATKSPD.
            gun.attackSpeed = 2.5f;
        }
    }

    /// <summary>
    /// Railgun's whole trick: holders spend no ammo on a shot, so they never reload.
    /// </summary>
    [HarmonyPatch(typeof(GunAmmo), nameof(GunAmmo.Shoot))]
    internal static class RailgunAmmoPatch
    {
        private static bool Prefix(GunAmmo __instance)
        {
            var gun = __instance.GetComponentInParent<Gun>();
            // Returning false skips the original Shoot for any gun whose player holds at least one
            // Railgun, so its ammo count never drops; a gun with no Gun parent or no player shoots
            // normally.
            return gun == null || gun.player == null || ChaosCard.Count(gun.player, Railgun.Card) == 0;
        }
    }
}
