/*
 * Harmony patches that give knockback immunity and enforce the boulder's limits on the gun and on
 * movement. KnockbackSourcePatch counts how deep the game currently is inside any method that
 * applies knockback. The TakeForce and CallTakeForce prefixes drop force for immune players only
 * while that count is above zero. The over-time pull toward a point is dropped for immune players
 * at any time. The last two patches stop the gun while a boulder is busy and stop movement while
 * it is being pulled.
 */
using System;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LanroRex.Effects;
using UnboundLib;

namespace LanroRex.Cards;

[HarmonyPatch]
internal static class KnockbackSourcePatch
{
    // Every method that pushes a player around with knockback.
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // A method that cannot be found yields null and is dropped by the Where, so the other
        // patches still apply.
        return new MethodInfo[]
            {
                AccessTools.Method(typeof(ProjectileHit), "RPCA_DoHit"),
                AccessTools.Method(typeof(Explosion), "DoExplosionEffects"),
                AccessTools.Method(typeof(DamageBox), "Collide"),
                AccessTools.Method(typeof(NetworkPhysicsObject), "OnPlayerCollision"),
                AccessTools.Method(typeof(BeamAttack), "Update"),
                AccessTools.Method(typeof(LineRangeEffect), "Update"),
                AccessTools.Method(typeof(Saw), "Update"),
                AccessTools.Method(typeof(ShieldCharge), "RPCA_Collide"),
                AccessTools.Method(typeof(EarthquakeMono), "RPCA_Quake"),
                AccessTools.Method(typeof(JeusticeHazards.MapObjects.PowderKegExplosion), "DamageLocalPlayers"),
            }
            .Where(m => m != null);
    }

    /// <summary>
    /// A counter rather than a flag, so nested knockback sources stay covered until the outermost
    /// one returns.
    /// </summary>
    internal static int Depth;

    /// <summary>
    /// A player is immune while MeatBag or TortoiseShell applies to their health handler.
    /// </summary>
    internal static bool Immune(HealthHandler health) => MeatBag.Has(health) || TortoiseShell.Holds(health);

    private static void Prefix() => Depth++;

    /// <summary>
    /// Runs even when the patched method throws, keeping Depth balanced; the exception is returned
    /// unchanged, so it is still thrown.
    /// </summary>
    private static Exception Finalizer(Exception __exception)
    {
        Depth--;
        return __exception;
    }
}

[HarmonyPatch(typeof(HealthHandler), "TakeForce")]
internal static class MeatBagTakeForcePatch
{
    /// <summary>
    /// Returning false skips the original, so force from outside the listed sources always applies.
    /// </summary>
    private static bool Prefix(HealthHandler __instance)
        => KnockbackSourcePatch.Depth == 0 || !KnockbackSourcePatch.Immune(__instance);
}

[HarmonyPatch(typeof(HealthHandler), "CallTakeForce")]
internal static class MeatBagCallTakeForcePatch
{
    private static bool Prefix(HealthHandler __instance)
        => KnockbackSourcePatch.Depth == 0 || !KnockbackSourcePatch.Immune(__instance);
}

[HarmonyPatch(typeof(HealthHandler), "RPCA_SendForceTowardsPointOverTime")]
internal static class MeatBagImplosionPatch
{
    /// <summary>
    /// No depth check here: immune players ignore this pull whatever causes it.
    /// </summary>
    private static bool Prefix(HealthHandler __instance) => !KnockbackSourcePatch.Immune(__instance);
}

// The gun does not fire while Mother Earth is pulling or carrying a boulder.
[HarmonyPatch(typeof(WeaponHandler), "Attack")]
internal static class MotherEarthTriggerPatch
{
    private static bool Prefix(WeaponHandler __instance)
    {
        Gun gun = __instance.gun;
        // A gun with no player gives no carrier, and the attack goes ahead.
        MotherEarthMono carrier = gun != null ? MotherEarth.Of(gun.player) : null;
        return carrier == null || !carrier.Busy;
    }
}

// No movement while pulling a boulder out of the ground.
[HarmonyPatch(typeof(PlayerMovement), "Move")]
internal static class MotherEarthRootMovePatch
{
    private static bool Prefix(PlayerMovement __instance)
    {
        MotherEarthMono carrier = __instance.GetComponent<MotherEarthMono>();
        // Without the component, or while carrying, the player moves as usual.
        return carrier == null || !carrier.Rooted;
    }
}
