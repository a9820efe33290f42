/*
 * Gives boulder bullets their look and makes their hits ignore blocking. BoulderBullet.Make tints
 * the bullet, hides its renderers except trails and lines, and spawns a separate stone sprite.
 * Each frame, LateUpdate moves that sprite onto the bullet, spins it and scales it to the bullet's
 * size. The sprite is removed with a smoke puff when the bullet is disabled or destroyed.
 * BoulderUnblockablePatch wraps ProjectileHit.Hit and RPCA_DoHit: while a call on a boulder or
 * FlameTick bullet runs, a shared counter is raised and Block.IsBlocking reports false.
 */
using HarmonyLib;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>
    /// Boulder look: the bullet's renderers are hidden and a spinning stone sprite
    /// rides the bullet.
    /// </summary>
    public class BoulderBullet : MonoBehaviour
    {
        /// <summary>Degrees per second, so the surface rolls rather than sliding.</summary>
        private const float SpinSpeed = 360f;

        /// <summary>Stone relative to the bullet's size.</summary>
        private const float LookScale = 1.3f;

        private SpriteRenderer _boulder;
        /// <summary>
        /// Largest side of the sprite's bounds, used to turn the wanted diameter into a scale;
        /// stays 1 when the sprite is missing.
        /// </summary>
        private float _spriteSize = 1f;
        private float _angle;

        private static readonly Color Dirt = new Color(0.45f, 0.36f, 0.28f);

        public static void Make(GameObject bullet)
        {
            var mono = bullet.AddComponent<BoulderBullet>();
            BulletLook.Paint(bullet, Dirt);

            // Passing true includes inactive children, so renderers that are switched on later are
            // hidden as well.
            foreach (var renderer in bullet.GetComponentsInChildren<Renderer>(true))
            {
                // Trails and lines stay visible so the bullet keeps its streak.
                if (renderer is TrailRenderer || renderer is LineRenderer)
                {
                    continue;
                }
                renderer.enabled = false;
            }

            var stone = CardArt.Sprite("boulder");
            mono._boulder = Sprites.Create("Boulder bullet", stone, bullet.transform.position, 1f, Color.white, 60);
            mono._spriteSize = stone != null ? Mathf.Max(stone.bounds.size.x, stone.bounds.size.y) : 1f;
            // A random start angle keeps several boulders from spinning in step.
            mono._angle = Random.Range(0f, SpinSpeed);
        }

        private void LateUpdate()
        {
            if (_boulder == null)
            {
                return;
            }
            // A decreasing z angle turns the sprite clockwise at 360 degrees per second.
            _angle -= SpinSpeed * Time.deltaTime;
            _boulder.transform.position = transform.position;
            _boulder.transform.rotation = Quaternion.Euler(0f, 0f, _angle);

            var ray = GetComponent<RayCastTrail>();
            // Twice the trail size, floored at 0.5; e.g. size 0.4 gives 0.8, and with a sprite 2
            // units wide the scale is 0.8 × 1.3 / 2 = 0.52.
            float diameter = ray != null ? Mathf.Max(0.5f, ray.size * 2f) : 1f;
            _boulder.transform.localScale = Vector3.one * (diameter * LookScale / _spriteSize);
        }

        private void OnDisable()
        {
            // Both disable and destroy call Remove, and Remove nulls the field, so the puff and
            // the destroy happen once even when both run.
            Remove();
        }

        private void OnDestroy()
        {
            Remove();
        }

        private void Remove()
        {
            if (_boulder != null)
            {
                Smoke.Puff(_boulder.transform.position, 0.9f);
                Object.Destroy(_boulder.gameObject);
                _boulder = null;
            }
        }
    }

    /// <summary>Scoped to ProjectileHit.Hit and RPCA_DoHit frames that involve a boulder, so
    /// every other player's blocking is left alone.</summary>
    [HarmonyPatch]
    internal static class BoulderUnblockablePatch
    {
        /// <summary>
        /// A counter rather than a flag, so overlapping hits each raise and lower it; while it is
        /// above zero, any Block.IsBlocking call returns false.
        /// </summary>
        internal static int Active;

        /// <summary>
        /// Runs before other prefixes on Hit, so Active is already raised if they check blocking.
        /// </summary>
        [HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.Hit))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void HitPrefix(ProjectileHit __instance, out bool __state)
        {
            // __state records whether this call raised Active, so the finalizer lowers it only in
            // that case.
            __state = Enter(__instance);
        }

        [HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.Hit))]
        [HarmonyFinalizer]
        private static void HitFinalizer(bool __state)
        {
            // Harmony finalizers run even when the patched method throws, so Active is not left
            // raised.
            Leave(__state);
        }

        [HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.RPCA_DoHit))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void DoHitPrefix(ProjectileHit __instance, out bool __state)
        {
            __state = Enter(__instance);
        }

        [HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.RPCA_DoHit))]
        [HarmonyFinalizer]
        private static void DoHitFinalizer(bool __state)
        {
            Leave(__state);
        }

        /// <summary>Also covers bullets carrying a FlameTick.</summary>
        private static bool Enter(ProjectileHit hit)
        {
            // && binds tighter than ||, so this reads: no hit, or neither a BoulderBullet nor a
            // FlameTick present.
            if (hit == null || hit.GetComponent<BoulderBullet>() == null && hit.GetComponent<FlameTick>() == null)
            {
                return false;
            }
            Active++;
            return true;
        }

        private static void Leave(bool entered)
        {
            if (entered)
            {
                // Clamped at zero so Active never goes negative.
                Active = Mathf.Max(0, Active - 1);
            }
        }

        [HarmonyPatch(typeof(Block), nameof(Block.IsBlocking))]
        [HarmonyPostfix]
        private static void IsBlockingPostfix(ref bool __result)
        {
            if (Active > 0)
            {
                __result = false;
            }
        }

    }
}
