using System;
using HarmonyLib;
using UnityEngine;

namespace LanroRex.Effects
{
    // Marks the span of a bullet hit, so damage taken inside it is known to come from a bullet.
    // A sidearm's bullet keeps its owner's card effects quiet for the length of its hit.
    [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    static class BulletHitScope
    {
        internal static ProjectileHit Current;

        /// <summary>
        /// Runs first, so Current is set before any other prefix or damage.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static void Prefix(ProjectileHit __instance)
        {
            Current = __instance;
            // Set to the sidearm's owner for sidearm bullets, otherwise cleared.
            ChaosCard.Suppressed = __instance.GetComponent<Cards.SidearmBullet>() != null ? __instance.ownPlayer : null;
        }

        /// <summary>
        /// A finalizer runs even when the hit throws, so the scope never leaks into later damage.
        /// The exception passes on unchanged.
        /// </summary>
        static Exception Finalizer(Exception __exception)
        {
            Current = null;
            ChaosCard.Suppressed = null;
            return __exception;
        }
    }

    // Card reactions to damage from a bullet that was not blocked.
    [HarmonyPatch(typeof(HealthHandler), "CallTakeDamage")]
    static class BulletDamagePatch
    {
        static void Prefix(ref Vector2 damage, Player damagingPlayer, CharacterData ___data)
        {
            // Only inside a bullet hit, with non-zero damage, to a living target that is not
            // blocking.
            if (BulletHitScope.Current == null || damage == Vector2.zero || ___data == null || ___data.dead || ___data.block.IsBlocking()) return;
            // A card error is logged and the damage still goes through.
            try
            {
                var player = ___data.player;
                // Order matters: David and the vest can change damage by ref, and Thorns reads the
                // final amount.
                Cards.David.OnBulletHit(player, damagingPlayer, ref damage);
                Cards.BulletproofVest.OnBulletHit(player, ref damage);
                Cards.Thorns.OnBulletHit(player, damagingPlayer, damage.magnitude);
            }
            catch (Exception e) { LanroRex.Log.LogError($"Bullet damage hook: {e}"); }
        }
    }
}
