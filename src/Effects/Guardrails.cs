using System.Collections;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using UnboundLib.GameModes;
using static LanroRex.LanroRex;

namespace LanroRex.Effects;

/// <summary>
/// Hard ceilings on numbers no card pool should be able to reach, whatever is rolled:
/// damage reduction never cuts more than a share of a hit, no player is ever smaller than
/// a minimum size, no weapon ever fires faster than a minimum interval, no shot ever has
/// more bullets than a ceiling, and no one regenerates more than a share of their max HP
/// per second.
/// </summary>
public static class Guardrails
{
    /// <summary>
    /// These defaults match the config defaults and hold until Bind runs or the host's values
    /// arrive.
    /// </summary>
    internal static float MaxDamageReduction = 0.85f;

    internal static float MinSize = 0.4f;

    internal static float MinShotInterval = 0.04f;

    internal static int MaxBulletsPerShot = 30;

    internal static float MaxRegen = 0.3f;

    internal static float MaxMoveSpeed = 6f;

    internal static int MaxBounces = 20;

    internal static float MaxBulletSpeed = 10f;

    // A block each chained extra block restarts, so each one is another stretch of
    // invulnerability the player could otherwise keep as an endless shield.
    internal static int MaxExtraBlocks = 4;

    // A player revives at most this many times per fight, whatever the cards hold.
    internal static int MaxRevives = 3;

    // At least this many jumps, whatever removes them.
    internal static int MinJumps = 1;

    // Move speed never falls below this many times the base speed, so a fight ends and the
    // players meet, whatever the cards say; temporary slows still apply on top.
    internal static float MinMoveSpeed = 0.15f;

    // Cards never take a player's max HP below this many times the base 100 HP, like the
    // game's own floor on damage taken.
    internal static float MinMaxHealth = 0.25f;

    // A reload never happens faster than this.
    internal static float MinReloadTime = 0.8f;

    // The longest stretch between two shots, whatever attack speed penalties pile up.
    internal static float MaxShotInterval = 6f;

    // A reload never takes longer than this, whatever reload penalties pile up.
    internal static float MaxReloadTime = 10f;

    // The player's move speed from cards, held to the ceiling.
    internal static float MoveSpeed(Player player)
    {
        float speed = player.data.stats.movementSpeed;
        // A ceiling of 0 means no limit, so the card value passes through unchanged.
        return MaxMoveSpeed > 0f ? Mathf.Min(speed, MaxMoveSpeed) : speed;
    }

    private static ConfigEntry<float> _damageReduction;
    private static ConfigEntry<float> _minSize;
    private static ConfigEntry<float> _shotInterval;
    private static ConfigEntry<float> _regen;
    private static ConfigEntry<float> _moveSpeed;
    private static ConfigEntry<float> _bulletSpeed;
    private static ConfigEntry<float> _minMoveSpeed;
    private static ConfigEntry<float> _minHealth;
    private static ConfigEntry<float> _minReload;
    private static ConfigEntry<float> _maxShotInterval;
    private static ConfigEntry<float> _maxReload;
    private static ConfigEntry<int> _bullets;
    private static ConfigEntry<int> _bounces;
    private static ConfigEntry<int> _extraBlocks;
    private static ConfigEntry<int> _revives;
    private static ConfigEntry<int> _jumps;

    internal static void Bind(ConfigFile config)
    {
        _damageReduction = config.Bind("Guardrails", "MaxDamageReduction", 0.85f,
            "Damage reduction from all cards (any pack) never cuts more than this share of a "
            + "hit (0.85 = at least 15% of the damage goes through). 0 = no limit.");
        _minSize = config.Bind("Guardrails", "MinSize", 0.4f,
            "Players are never smaller than this times their size with no size cards (a tiny "
            + "player is nearly impossible to hit). 0 = no limit.");
        _shotInterval = config.Bind("Guardrails", "MinShotInterval", 0.04f,
            "At least this many seconds between two shots, whatever attack speed cards add up "
            + "to (0.04 = 25 shots per second). 0 = no limit.");
        _bullets = config.Bind("Guardrails", "MaxBulletsPerShot", 30,
            "At most this many bullets in one shot (more lags the game and kills instantly). "
            + "0 = no limit.");
        _regen = config.Bind("Guardrails", "MaxRegenPerSecond", 0.3f,
            "Regeneration heals at most this share of max HP per second (0.3 = 30%). "
            + "0 = no limit.");
        _moveSpeed = config.Bind("Guardrails", "MaxMoveSpeed", 6f,
            "Move speed is at most this many times the base speed, whatever cards add up to "
            + "(faster is uncontrollable). 0 = no limit.");
        _bounces = config.Bind("Guardrails", "MaxBounces", 20,
            "A bullet bounces at most this many times (more fills the map with bullets that "
            + "never stop). 0 = no limit.");
        _bulletSpeed = config.Bind("Guardrails", "MaxBulletSpeed", 10f,
            "Bullets fly at most this many times their base speed, whatever cards add up to. "
            + "0 = no limit.");
        _extraBlocks = config.Bind("Guardrails", "MaxExtraBlocks", 4,
            "At most this many extra blocks chained after each block (each one is another "
            + "moment of invulnerability). 0 = no limit.");
        _revives = config.Bind("Guardrails", "MaxRevives", 3,
            "A player revives at most this many times per fight, whatever cards they hold. "
            + "0 = no limit.");
        _jumps = config.Bind("Guardrails", "MinJumps", 1,
            "Players always have at least this many jumps (cards that remove jumps can't take "
            + "them to 0). 0 = no limit.");
        // Applies this machine's own values at once, so the limits hold offline and before any
        // sync; the host's values replace them at game start.
        Set(_damageReduction.Value, _minSize.Value, _shotInterval.Value, _bullets.Value,
            _regen.Value, _moveSpeed.Value, _bounces.Value, _bulletSpeed.Value);
        _minMoveSpeed = config.Bind("Guardrails", "MinMoveSpeed", 0.15f,
            "Move speed (from cards) is at least this many times the base speed. Temporary "
            + "slows still apply on top. 0 = no limit.");
        _minHealth = config.Bind("Guardrails", "MinMaxHealth", 0.25f,
            "Cards never take a player's max HP below this many times the base 100 HP "
            + "(0.25 = 25 HP), like the game's own floor on damage. 0 = no limit.");
        _minReload = config.Bind("Guardrails", "MinReloadTime", 0.8f,
            "A reload always takes at least this many seconds, whatever cards add up to "
            + "(fast reload cards included). 0 = no limit.");
        _maxShotInterval = config.Bind("Guardrails", "MaxShotInterval", 6f,
            "At most this many seconds between two shots, whatever attack speed penalties "
            + "add up to. 0 = no limit.");
        _maxReload = config.Bind("Guardrails", "MaxReloadTime", 10f,
            "A reload takes at most this many seconds, whatever reload penalties add up to. "
            + "0 = no limit.");
        SetMore(_extraBlocks.Value, _revives.Value, _jumps.Value, _minMoveSpeed.Value,
            _minHealth.Value, _minReload.Value, _maxShotInterval.Value, _maxReload.Value);
    }

    private static void SetMore(int extraBlocks, int revives, int jumps, float minMoveSpeed,
        float minHealth, float minReload, float maxShotInterval, float maxReload)
    {
        // Negative config values become 0, which every check reads as no limit.
        MaxShotInterval = Mathf.Max(0f, maxShotInterval);
        MaxReloadTime = Mathf.Max(0f, maxReload);
        MinReloadTime = Mathf.Max(0f, minReload);
        MinMaxHealth = Mathf.Max(0f, minHealth);
        MinMoveSpeed = Mathf.Max(0f, minMoveSpeed);
        MaxExtraBlocks = Mathf.Max(0, extraBlocks);
        MaxRevives = Mathf.Max(0, revives);
        MinJumps = Mathf.Max(0, jumps);
    }

    private static void Set(float damageReduction, float minSize, float shotInterval,
        int bullets, float regen, float moveSpeed, int bounces, float bulletSpeed)
    {
        MaxBulletSpeed = Mathf.Max(0f, bulletSpeed);
        MaxBounces = Mathf.Max(0, bounces);
        MaxMoveSpeed = Mathf.Max(0f, moveSpeed);
        // Kept within 0 to 1 because it is a share of the hit; at 1 the least damage works out to
        // 0, so nothing is raised.
        MaxDamageReduction = Mathf.Clamp01(damageReduction);
        MinSize = Mathf.Max(0f, minSize);
        MinShotInterval = Mathf.Max(0f, shotInterval);
        MaxBulletsPerShot = Mathf.Max(0, bullets);
        MaxRegen = Mathf.Max(0f, regen);
    }

    internal static IEnumerator OnGameStart(IGameModeHandler gm)
    {
        // Only the host, or an offline game, sends its values, so the limits come from one config
        // rather than each player's own.
        if (PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode)
        {
            NetworkingManager.RPC(typeof(Guardrails), nameof(RPCA_Set),
                _damageReduction.Value, _minSize.Value, _shotInterval.Value,
                _bullets.Value, _regen.Value, _moveSpeed.Value, _bounces.Value,
                _bulletSpeed.Value);
            NetworkingManager.RPC(typeof(Guardrails), nameof(RPCA_SetMore),
                _extraBlocks.Value, _revives.Value, _jumps.Value, _minMoveSpeed.Value,
                _minHealth.Value, _minReload.Value, _maxShotInterval.Value, _maxReload.Value);
        }
        yield break;
    }

    [UnboundRPC]
    private static void RPCA_SetMore(int extraBlocks, int revives, int jumps, float minMoveSpeed,
        float minHealth, float minReload, float maxShotInterval, float maxReload)
    {
        SetMore(extraBlocks, revives, jumps, minMoveSpeed, minHealth, minReload,
            maxShotInterval, maxReload);
        Log.LogInfo($"Guardrails: {MaxExtraBlocks} extra blocks, {MaxRevives} revives per point," +
                    $" at least {MinJumps} jumps, move speed at least x{MinMoveSpeed:F2}, max HP at least {MinMaxHealth * 100f:F0}," +
                    $" reload {MinReloadTime:F2}-{MaxReloadTime:F1}s, at most {MaxShotInterval:F1}s between shots");
    }

    [UnboundRPC]
    private static void RPCA_Set(float damageReduction, float minSize, float shotInterval,
        int bullets, float regen, float moveSpeed, int bounces, float bulletSpeed)
    {
        Set(damageReduction, minSize, shotInterval, bullets, regen, moveSpeed, bounces,
            bulletSpeed);
        Log.LogInfo(
            $"Guardrails: damage reduction {MaxDamageReduction:P0}, min size {MinSize:F2}, " +
            $"shot interval {MinShotInterval:F3}s, {MaxBulletsPerShot} bullets/shot, " +
            $"regen {MaxRegen:P0}/s, move speed x{MaxMoveSpeed:F1}, {MaxBounces} bounces, " +
            $"bullet speed x{MaxBulletSpeed:F1}");
    }
}

// The first prefix remembers the hit as it came in; the last one lets no reduction in
// between cut more than the allowed share, then hands the hit to the shields.
[HarmonyPatch(typeof(HealthHandler), "DoDamage")]
internal static class DamageReductionCapPatch
{
    /// <summary>
    /// Written by the first prefix and read by the last one within the same DoDamage call.
    /// </summary>
    internal static float Incoming;

    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Remember(Vector2 damage)
    {
        // The hit's size before any other pack's prefix has reduced it.
        Incoming = damage.magnitude;
    }

    [HarmonyPrefix]
    [HarmonyPriority(Priority.Last)]
    private static void Cap(HealthHandler __instance, ref Vector2 damage, bool ignoreBlock)
    {
        // The finally hands the hit to the shields even if the capping throws.
        try
        {
            CapReduction(ref damage);
        }
        finally
        {
            ShieldMono.AbsorbHit(__instance, ref damage, ignoreBlock);
        }
    }

    private static void CapReduction(ref Vector2 damage)
    {
        // A share of 0 means no limit; a hit of 0 or less has nothing to keep.
        if (Guardrails.MaxDamageReduction <= 0f || Incoming <= 0f)
        {
            return;
        }
        // Example: a hit of 100 with 0.85 allowed gives at least 15; if the reductions cut it to
        // 5, it is scaled back up to 15.
        float least = Incoming * (1f - Guardrails.MaxDamageReduction);
        float dealt = damage.magnitude;
        if (dealt < least)
        {
            // A near-zero vector can't be scaled by dividing by its length, so the least damage is
            // applied straight down instead.
            damage = dealt > 0.0001f ? damage * (least / dealt) : Vector2.down * least;
        }
    }
}

// No player is smaller than the floor times the size their max HP gives with no size cards.
[HarmonyPatch(typeof(CharacterStatModifiers), "ConfigureMassAndSize")]
[HarmonyPriority(Priority.Last)]
internal static class MinSizePatch
{
    private static void Postfix(CharacterStatModifiers __instance, CharacterData ___data)
    {
        if (Guardrails.MinSize <= 0f || ___data == null)
        {
            return;
        }
        // Example: with 100 max HP, 1.2 * (1.2)^0.2 is about 1.244, and times the 0.4 default
        // floor that gives about 0.498.
        float floor = 1.2f * Mathf.Pow(___data.maxHealth / 100f * 1.2f, 0.2f) * Guardrails.MinSize;
        if (__instance.transform.localScale.x < floor)
        {
            // The scale is set the same on all three axes, so any uneven scale is replaced.
            __instance.transform.localScale = Vector3.one * floor;
        }
    }
}

// The cooldown between shots stays within its limits, scaled by the gun's attack speed multiplier.
[HarmonyPatch(typeof(Gun), "usedCooldown", MethodType.Getter)]
[HarmonyPriority(Priority.Last)]
internal static class MinShotIntervalPatch
{
    private static void Postfix(Gun __instance, ref float __result)
    {
        // Floored so that a multiplier of 0 can't turn both limits into 0.
        float multiplier = Mathf.Max(0.0001f, __instance.attackSpeedMultiplier);
        // The limits scale with the multiplier; with 0.04 and a multiplier of 2, shots are at
        // least 0.08s apart.
        if (Guardrails.MinShotInterval > 0f && __result < Guardrails.MinShotInterval * multiplier)
        {
            __result = Guardrails.MinShotInterval * multiplier;
        }
        // This runs after the floor, so the ceiling wins if it is configured below the floor.
        if (Guardrails.MaxShotInterval > 0f && __result > Guardrails.MaxShotInterval * multiplier)
        {
            __result = Guardrails.MaxShotInterval * multiplier;
        }
    }
}

// The bullet count is held down for the shot only and restored after it.
[HarmonyPatch(typeof(Gun), "Attack")]
[HarmonyPriority(Priority.Last)]
internal static class MaxBulletsPatch
{
    private static void Prefix(Gun __instance, out int __state)
    {
        // -1 marks that nothing was changed, so the postfix only restores a count that it lowered.
        __state = -1;
        if (Guardrails.MaxBulletsPerShot > 0 && __instance.numberOfProjectiles > Guardrails.MaxBulletsPerShot)
        {
            // The card-given count is restored after the shot, so anything that reads it later
            // still sees the full number.
            __state = __instance.numberOfProjectiles;
            __instance.numberOfProjectiles = Guardrails.MaxBulletsPerShot;
        }
    }

    private static void Postfix(Gun __instance, int __state)
    {
        if (__state >= 0)
        {
            __instance.numberOfProjectiles = __state;
        }
    }
}

// Regeneration is held down for the update only and restored after it.
[HarmonyPatch(typeof(HealthHandler), "Update")]
internal static class MaxRegenPatch
{
    private static void Prefix(HealthHandler __instance, CharacterData ___data, out float __state)
    {
        __state = -1f;
        if (Guardrails.MaxRegen <= 0f || ___data == null)
        {
            return;
        }
        // Example: 100 max HP with 0.3 allows at most 30 regeneration.
        float most = ___data.maxHealth * Guardrails.MaxRegen;
        if (__instance.regeneration > most)
        {
            __state = __instance.regeneration;
            __instance.regeneration = most;
        }
    }

    private static void Postfix(HealthHandler __instance, float __state)
    {
        if (__state >= 0f)
        {
            __instance.regeneration = __state;
        }
    }
}

// Move speed is held within its limits for the move only and restored after it.
[HarmonyPatch(typeof(PlayerMovement), "Move")]
[HarmonyPriority(Priority.Last)]
internal static class MaxMoveSpeedPatch
{
    private static void Prefix(PlayerMovement __instance, out float __state)
    {
        __state = -1f;
        // Without the stats component there is nothing to limit, and the postfix sees -1.
        CharacterStatModifiers stats = __instance.GetComponent<CharacterStatModifiers>();
        if (stats == null)
        {
            return;
        }
        float speed = stats.movementSpeed;
        if (Guardrails.MaxMoveSpeed > 0f)
        {
            speed = Mathf.Min(speed, Guardrails.MaxMoveSpeed);
        }
        // The floor is applied after the ceiling, so the floor wins if the two cross.
        if (Guardrails.MinMoveSpeed > 0f)
        {
            speed = Mathf.Max(speed, Guardrails.MinMoveSpeed);
        }
        // The stat is written only when a limit changed it, so __state stays -1 and the postfix
        // leaves it alone.
        if (!Mathf.Approximately(speed, stats.movementSpeed))
        {
            __state = stats.movementSpeed;
            stats.movementSpeed = speed;
        }
    }

    private static void Postfix(PlayerMovement __instance, float __state)
    {
        if (__state >= 0f)
        {
            __instance.GetComponent<CharacterStatModifiers>().movementSpeed = __state;
        }
    }
}

/// <summary>
/// Runs last, after other packs' BulletInit postfixes may have added bounces.
/// </summary>
[HarmonyPatch(typeof(Gun), "BulletInit")]
[HarmonyPriority(Priority.Last)]
internal static class MaxBouncesPatch
{
    private static void Postfix(GameObject bullet)
    {
        if (Guardrails.MaxBounces <= 0 || bullet == null)
        {
            return;
        }
        // The true includes inactive children, so reflect components that are switched off still
        // get the cap.
        foreach (RayHitReflect reflect in bullet.GetComponentsInChildren<RayHitReflect>(true))
        {
            if (reflect.reflects > Guardrails.MaxBounces)
            {
                reflect.reflects = Guardrails.MaxBounces;
            }
        }
    }
}

// The bullet's speed before any pack's changes is remembered first; after all of them the
// speed is held to the ceiling times that base speed.
[HarmonyPatch(typeof(Gun), "BulletInit")]
internal static class MaxBulletSpeedPatch
{
    private static readonly AccessTools.FieldRef<MoveTransform, float> SimulationSpeed =
        AccessTools.FieldRefAccess<MoveTransform, float>("simulationSpeed");

    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Remember(GameObject bullet, out float __state)
    {
        MoveTransform move = bullet != null ? bullet.GetComponent<MoveTransform>() : null;
        // -1 when there is no MoveTransform, which Cap treats as nothing to limit.
        __state = move != null ? move.localForce.magnitude : -1f;
    }

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Cap(GameObject bullet, float __state)
    {
        if (Guardrails.MaxBulletSpeed <= 0f || __state <= 0f || bullet == null)
        {
            return;
        }
        MoveTransform move = bullet.GetComponent<MoveTransform>();
        if (move == null)
        {
            return;
        }
        // The effective speed includes simulationSpeed. Example: base 100 and ceiling 10 give
        // 1000; a force of 800 at simulationSpeed 2 makes 1600, so the force is scaled by
        // 1000/1600 to 500.
        float speed = move.localForce.magnitude * Mathf.Max(0.0001f, SimulationSpeed(move));
        float most = __state * Guardrails.MaxBulletSpeed;
        if (speed > most)
        {
            move.localForce *= most / speed;
        }
    }
}

// Extra blocks are held down for the block only and restored after it.
[HarmonyPatch(typeof(Block), "RPCA_DoBlock")]
[HarmonyPriority(Priority.Last)]
internal static class MaxExtraBlocksPatch
{
    private static void Prefix(Block __instance, out int __state)
    {
        __state = -1;
        // Only the count used by this block is lowered; the postfix puts back the card-given
        // number.
        if (Guardrails.MaxExtraBlocks > 0 && __instance.additionalBlocks > Guardrails.MaxExtraBlocks)
        {
            __state = __instance.additionalBlocks;
            __instance.additionalBlocks = Guardrails.MaxExtraBlocks;
        }
    }

    private static void Postfix(Block __instance, int __state)
    {
        if (__state >= 0)
        {
            __instance.additionalBlocks = __state;
        }
    }
}

/// <summary>Every frame, holds every player's revives and jumps within their limits.</summary>
public class GuardrailsTicker : MonoBehaviour
{
    private void Update()
    {
        if (PlayerManager.instance == null)
        {
            return;
        }
        foreach (Player player in PlayerManager.instance.players)
        {
            if (player == null)
            {
                continue;
            }
            CharacterData data = player.data;
            // Checked every frame, so revives granted at any moment are trimmed within a frame.
            if (Guardrails.MaxRevives > 0 && data.stats.remainingRespawns > Guardrails.MaxRevives)
            {
                data.stats.remainingRespawns = Guardrails.MaxRevives;
            }
            // A limit of 0 skips this check entirely.
            if (Guardrails.MinJumps > 0 && data.jumps < Guardrails.MinJumps)
            {
                data.jumps = Guardrails.MinJumps;
            }
        }
    }
}

// Cards never take a player's max HP below a floor (100 * MinMaxHealth, 25 by default);
// the size is worked out again for the raised max HP.
[HarmonyPatch(typeof(ApplyCardStats), "ApplyStats")]
[HarmonyPriority(Priority.Last)]
internal static class MinMaxHealthPatch
{
    private static void Postfix(Player ___playerToUpgrade)
    {
        if (Guardrails.MinMaxHealth <= 0f || ___playerToUpgrade == null)
        {
            return;
        }
        CharacterData data = ___playerToUpgrade.data;
        // Example: the 0.25 default gives a floor of 25 HP.
        float floor = 100f * Guardrails.MinMaxHealth;
        if (data.maxHealth < floor)
        {
            data.maxHealth = floor;
            // Health is raised to at least the floor but never above the new max.
            data.health = Mathf.Min(Mathf.Max(data.health, floor), data.maxHealth);
            // Harmony patches the method itself, so this reflective call also runs MinSizePatch's
            // floor.
            AccessTools.Method(typeof(CharacterStatModifiers), "ConfigureMassAndSize").Invoke(data.stats, null);
        }
    }
}

// The reload time stays within its limits, whatever cards add up to.
[HarmonyPatch(typeof(GunAmmo), "ReloadTime")]
internal static class MinReloadTimePatch
{
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(ref float __result)
    {
        // The floor is checked first and the ceiling second, so the ceiling wins if the two cross.
        if (Guardrails.MinReloadTime > 0f && __result < Guardrails.MinReloadTime)
        {
            __result = Guardrails.MinReloadTime;
        }
        if (Guardrails.MaxReloadTime > 0f && __result > Guardrails.MaxReloadTime)
        {
            __result = Guardrails.MaxReloadTime;
        }
    }
}
