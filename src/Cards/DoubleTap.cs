/*
 * Defines the Double Tap card and the Harmony postfix on Gun.Attack that gives it its effect.
 * After a successful attack that was not forced, on the owning client, each held copy rolls Chance
 * on its own. Each hit schedules ExtraShot, delayed by Delay times the copy's position in the
 * loop. ExtraShot fires a forced attack, which the postfix ignores, then restores the gun's
 * sinceAttack field so the free shot leaves the normal fire cooldown as it was.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace LanroRex.Cards
{
    public class DoubleTap : ChaosCard
    {
        public static CardInfo Card;

        public const float Chance = 0.25f;
        public const float Delay = 0.1f;

        protected override string GetTitle() { return "Double Tap"; }
        protected override string GetDescription() { return "25% chance to fire a free extra shot."; }
        protected override UnityEngine.GameObject GetCardArt() { return CardArt.Template<global::LanroRex.Art.DoubleTapArt>("Double Tap art"); }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Uncommon; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.FirepowerYellow; }

        protected override CardInfoStat[] CardStats()
        {
            return new[]
            {
                Stat("Free shot", "25%", true),
                Stat("Ammo", "+3", true),
                Stat("ATKSPD", "+50%", true),
                Stat("Damage", "-20%", false),
            };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.ammo = 3;
            // 1 / 1.5 ≈ 0.667 is the value the card lists as +50% ATKSPD.
            gun.attackSpeed = 1f / 1.5f;
            gun.damage = 0.8f;
        }
    }

    /// <summary>Each copy has a chance to fire a delayed extra shot; forced shots don't trigger more, and the attack cooldown is kept.</summary>
    [HarmonyPatch(typeof(Gun), nameof(Gun.Attack))]
    internal static class DoubleTapPatch
    {
        /// <summary>
        /// A reflection reference to Gun's private sinceAttack field that can be read and written
        /// directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<Gun, float> SinceAttack = AccessTools.FieldRefAccess<Gun, float>("sinceAttack");

        private static void Postfix(Gun __instance, bool __result, bool forceAttack)
        {
            // Failed attacks, forced attacks (including the extra shots themselves) and clients
            // that don't own the player don't roll, so extra shots can't chain.
            if (!__result || forceAttack || __instance.player == null || !__instance.player.data.view.IsMine)
            {
                return;
            }
            int count = ChaosCard.Count(__instance.player, DoubleTap.Card);
            // E.g. with 2 copies, if both rolls hit, shots come at 0.1s and 0.2s; since each roll
            // is 25%, two copies give at least one extra shot 1 - 0.75² ≈ 44% of the time.
            for (int i = 0; i < count; i++)
            {
                if (Random.value >= DoubleTap.Chance)
                {
                    continue;
                }
                LanroRex.Instance.StartCoroutine(ExtraShot(__instance, DoubleTap.Delay * (i + 1)));
            }
        }

        private static IEnumerator ExtraShot(Gun gun, float delay)
        {
            yield return new WaitForSeconds(delay);
            // The gun or player may be gone, or the player dead, by the time the delay ends.
            if (gun == null || gun.player == null || gun.player.data.dead)
            {
                yield break;
            }
            // Attack can change sinceAttack; writing back the saved value keeps the next normal
            // shot on the schedule it had before the extra shot.
            float savedSinceAttack = SinceAttack(gun);
            gun.Attack(0f, true);
            SinceAttack(gun) = savedSinceAttack;
        }
    }
}
