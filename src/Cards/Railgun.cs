/*
 * Frees shooting from ammo for holders of the card, at the price of a much slower fire rate.
 * SetupCard slows the gun, and a Harmony prefix on GunAmmo.Shoot skips that method whenever the
 * gun's player holds at least one copy.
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

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Ammo", "Infinite", true),
            Stat("ATKSPD", "-150%", false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // A weight of 2.5 is 150% above 1, so it is shown as -150% ATKSPD.
            gun.attackSpeed = 2.5f;
        }
    }

    // Infinite magazine: a shot by a holder of the card skips the ammo bookkeeping, so the magazine never runs out.
    [HarmonyPatch(typeof(GunAmmo), "Shoot")]
    internal static class RailgunAmmoPatch
    {
        private static bool Prefix(GunAmmo __instance)
        {
            var gun = __instance.GetComponentInParent<Gun>();
            // Returning true lets the normal Shoot run, so a gun with no parent Gun or no player
            // keeps ordinary ammo.
            return gun == null || gun.player == null || ChaosCard.Count(gun.player, Railgun.Card) == 0;
        }
    }
}
