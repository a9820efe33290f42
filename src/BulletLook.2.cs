/*
 * Recolours or resizes a fired bullet's visuals. Paint tints the SpawnedAttack when there is one,
 * then every sprite, trail and line renderer under the bullet, inactive children included. Those
 * renderers keep their own alpha, so parts that were already faded stay faded. Particle systems
 * take the whole colour, alpha included. Scale multiplies the transform and the trail and line
 * widths, so repeated calls compound: two calls with 2 leave the bullet four times its size.
 */
using UnityEngine;

namespace LanroRex
{
    /// <summary>
    /// Restyles a spawned bullet: recolours every renderer on it, or scales it and its trails.
    /// </summary>
    public static class BulletLook
    {
        public static void Paint(GameObject bullet, Color color)
        {
            var attack = bullet.GetComponent<SpawnedAttack>();
            if (attack != null)
            {
                attack.SetColor(color);
            }

            foreach (var srenderer in bullet.GetComponentsInChildren<SpriteRenderer>(true))
            {
                // Only RGB comes from the new colour; the alpha is read back from the renderer
                // itself.
                srenderer.color = new Color(color.r, color.g, color.b, srenderer.color.a);
            }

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

            foreach (var particle in bullet.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particle.main;
                main.startColor = color;
            }
        }

        public static void Scale(GameObject bullet, float factor)
        {
            bullet.transform.localScale *= factor;
            foreach (var trail in bullet.GetComponentsInChildren<TrailRenderer>(true))
            {
                // Widths are multiplied next to the transform scale so trails and lines grow with
                // the bullet.
                trail.widthMultiplier *= factor;
            }

            foreach (var line in bullet.GetComponentsInChildren<LineRenderer>(true))
            {
                line.widthMultiplier *= factor;
            }
        }
    }
}
