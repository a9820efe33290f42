using System.Collections.Generic;
using UnityEngine;

namespace LanroRex
{
    // Fades a player out by blinking every visual part of them.
    // Blinking rather than alpha, because a sprite's color is animated and would overwrite it.
    // Colliders stay, so the body still blocks and still gets hit.
    public class Ghosting
    {
        readonly List<Renderer> _parts = new List<Renderer>();

        public Ghosting(IEnumerable<Transform> roots)
        {
            foreach (var root in roots)
                foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                    // Sprite masks and particles outside a mask are left alone.
                    if (r.enabled && r is not SpriteMask
                        && (r is not ParticleSystemRenderer psr || psr.maskInteraction == SpriteMaskInteraction.VisibleInsideMask))
                        _parts.Add(r);
            // Applied at once, so the first frame already blinks.
            Apply();
        }

        // Call once per frame, after everything that re-enables the same parts.
        public void Apply()
        {
            // Visible on even frames and hidden on odd ones.
            var on = Time.frameCount % 2 == 0;
            // Destroyed parts are skipped.
            foreach (var part in _parts) if (part != null) part.enabled = on;
        }

        // Turn every part back on.
        public void Restore()
        {
            foreach (var part in _parts) if (part != null) part.enabled = true;
        }
    }
}
