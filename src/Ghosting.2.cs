/*
 * Collects the renderers under the given roots once, then turns them on and off together. Apply
 * must run every frame to flicker: it shows them on even frames and hides them on odd ones.
 * Restore switches every collected renderer back on.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LanroRex
{
    /// <summary>
    /// Flickers a set of renderers on and off every other frame, and can restore them.
    /// </summary>
    public class Ghosting
    {
        private readonly List<Renderer> _parts;

        public Ghosting(IEnumerable<Transform> roots)
        {
            _parts = new List<Renderer>();
            foreach (var root in roots)
            {
                foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers already disabled are never collected, so Restore leaves them off.
                    if (!renderer.enabled || renderer is SpriteMask)
                    {
                        continue;
                    }

                    // Particle renderers only take part when they draw inside a mask.
                    if (renderer is ParticleSystemRenderer particles && particles.maskInteraction != SpriteMaskInteraction.VisibleInsideMask)
                    {
                        continue;
                    }

                    _parts.Add(renderer);
                }
            }

            Apply();
        }

        public void Apply()
        {
            bool visible = Time.frameCount % 2 == 0;
            foreach (var part in _parts)
            {
                // Renderers destroyed since construction are skipped.
                if (part != null)
                {
                    part.enabled = visible;
                }
            }
        }

        public void Restore()
        {
            foreach (var part in _parts)
            {
                if (part != null)
                {
                    part.enabled = true;
                }
            }
        }
    }
}
