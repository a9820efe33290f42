/*
 * Two Harmony patches on HealthHandler. A postfix on CallTakeDamage passes bullet hits to
 * MarkedTarget.OnBulletDamage. A high-priority prefix on DoDamage scales incoming damage by the
 * target's mark multiplier.
 */
using HarmonyLib;
using LanroRex.Effects;
using UnityEngine;

namespace LanroRex.Cards
{
    [HarmonyPatch(typeof(HealthHandler), "CallTakeDamage")]
    internal static class MarkedTargetHitPatch
    {
        private static void Postfix(Vector2 damage, Player damagingPlayer, CharacterData ___data)
        {
            try
            {
                // Counts a hit only inside a BulletHitScope, with a damaging player, non-zero
                // damage and a target that is not blocking.
                if (BulletHitScope.Current == null || damagingPlayer == null || damage == Vector2.zero || ___data == null || ___data.block.IsBlocking())
                {
                    return;
                }
                MarkedTarget.OnBulletDamage(damagingPlayer, ___data.player);
            }
            catch (System.Exception e)
            {
                // Errors are logged and swallowed so they do not escape into the damage call.
                LanroRex.Log.LogError($"Marked Target: {e}");
            }
        }
    }

    // The mark raises the damage a marked player takes.
    [HarmonyPatch(typeof(HealthHandler), "DoDamage")]
    internal static class MarkedTargetDamagePatch
    {
        /// <summary>
        /// High priority runs this ahead of normal-priority prefixes on DoDamage, so those prefixes
        /// see the scaled damage.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Prefix(ref Vector2 damage, CharacterData ___data)
        {
            if (___data != null)
            {
                damage *= MarkedTarget.DamageTakenFor(___data.player);
            }
        }
    }
}
