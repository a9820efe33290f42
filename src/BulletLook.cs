using HarmonyLib;
using UnityEngine;

namespace LanroRex
{
    public static class BulletLook
    {
        // Tint every visible part of a bullet.
        public static void Paint(GameObject bullet, Color color)
        {
            var blinking = bullet.GetComponent<SpawnedAttack>();
            if (blinking != null) blinking.SetColor(color);
            foreach (var sr in bullet.GetComponentsInChildren<SpriteRenderer>(true))
                sr.color = new Color(color.r, color.g, color.b, sr.color.a);
            foreach (var trail in bullet.GetComponentsInChildren<TrailRenderer>(true))
            {
                trail.startColor = new Color(color.r, color.g, color.b, trail.startColor.a);
                trail.endColor = new Color(color.r, color.g, color.b, trail.endColor.a);
            }
            foreach (var line in bullet.GetComponentsInChildren<LineRenderer>(true))
            {
                line.startColor = new Color(color.r, color.g, color.b, line.startColor.a);
                line.endColor = new Color(color.r, color.g, color.b, line.endColor.a);
            }
            foreach (var particles in bullet.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particles.main;
                // Particles take the full colour, alpha included.
                main.startColor = color;
            }
        }

        // Grow the whole thing the bullet is made of (sprites, trails and hitscan lines).
        // The marker lets the hit undo the size's effect on damage and force.
        public static void Scale(GameObject bullet, float factor)
        {
            bullet.transform.localScale *= factor;
            // The marker accumulates: scaling by 2 twice gives Factor 4, matching localScale.
            var marker = bullet.GetComponent<BulletLookScale>() ?? bullet.AddComponent<BulletLookScale>();
            marker.Factor *= factor;
            foreach (var trail in bullet.GetComponentsInChildren<TrailRenderer>(true))
                trail.widthMultiplier *= factor;
            foreach (var line in bullet.GetComponentsInChildren<LineRenderer>(true))
                line.widthMultiplier *= factor;
        }

        // Scale the bullet, and grow its hitscan trail by the same factor.
        public static void Grow(GameObject bullet, ProjectileHit hit, float factor)
        {
            Scale(bullet, factor);
            var trail = bullet.GetComponent<RayCastTrail>();
            if (trail != null)
            {
                // The trail's current size, as the trail works it out from the damage.
                var grown = Mathf.Clamp(Mathf.Pow(hit.damage, 0.85f) / 400f, 0f, 100f) + 0.3f + trail.extraSize;
                trail.extraSize += grown * (factor - 1f);
            }
        }
    }

    // The factor a bullet was scaled by; undone on its damage and force when it starts.
    public class BulletLookScale : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// 1 means unscaled. Scale multiplies into it.
        /// </summary>
        public float Factor = 1;
    }

    [HarmonyPatch(typeof(ProjectileHit), "Start")]
    static class BulletScalePatch
    {
        static void Postfix(ProjectileHit __instance)
        {
            // Skipped with no marker, a non-positive factor (no division by zero) or a factor of
            // about 1.
            if (!__instance.TryGetComponent(out BulletLookScale scale) || scale.Factor <= 0 || Mathf.Approximately(scale.Factor, 1)) return;
            __instance.damage /= scale.Factor;
            // Damage is divided by the factor and force by its square. Factor 2 halves damage and
            // quarters force.
            __instance.force /= scale.Factor * scale.Factor;
            // Re-derived from the reduced damage with the same formula Grow uses, and only if the
            // trail already has a size.
            if (__instance.TryGetComponent(out RayCastTrail trail) && trail.size > 0)
                trail.size = Mathf.Clamp(Mathf.Pow(__instance.damage, 0.85f) / 400f, 0f, 100f) + 0.3f + trail.extraSize;
        }
    }
}
