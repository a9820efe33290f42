/*
 * Animates a cluster bang. A grenade falls onto a spot in front of two enemies and bursts with a
 * flash and an expanding ring. The view shakes briefly, and both enemies are left wobbling,
 * briefly whitened, with stars circling their heads. Drop and Bang set the timeline: the fall
 * fills the first 0.6 of the 2.4 loop and the burst follows for 0.45. The stun is a plain
 * threshold on t, so it lasts until the loop restarts.
 */
using UnityEngine;

namespace LanroRex.Art
{
    public class ClusterBangArt : CardArtAnimation
    {
        private const float Drop = 0.6f;
        private const float Bang = 0.45f;
        private static readonly Color Yellow = new Color(1.00f, 0.85f, 0.20f);
        // Where it lands, in front of the squad.
        private static readonly Vector2 Land = new Vector2(0.5f, 0.24f);
        private static readonly Vector2[] Enemies = { new Vector2(0.18f, 0.28f), new Vector2(0.82f, 0.28f) };

        private readonly UnityEngine.UI.Image[] _enemies = new UnityEngine.UI.Image[2];
        private readonly UnityEngine.UI.Image[] _stars = new UnityEngine.UI.Image[4];
        private UnityEngine.UI.Image _flash;
        private UnityEngine.UI.Image _ring;
        private UnityEngine.UI.Image _grenade;

        protected override float Loop => 2.4f;

        protected override void Build()
        {
            _flash = Piece("orb", Color.white);
            _ring = Piece("orb", Yellow);
            for (var i = 0; i < _enemies.Length; i++) _enemies[i] = Piece("player", EnemyColor);
            _grenade = Piece("clusterbang");
            for (var i = 0; i < _stars.Length; i++) _stars[i] = Piece("twinkle", Yellow);
        }

        protected override void Animate(float t)
        {
            // fade goes from 1 to 0 over the last 0.3 of the loop, and only the stars use it.
            var fade = 1f - Phase(t, Loop - 0.3f, 0.3f);

            // One grenade falls from above and buries itself at the landing spot.
            var f = Phase(t, 0f, Drop);
            // Squaring f makes the fall speed up like gravity, from 1.15 above the frame down to
            // Land, while the grenade spins 300 degrees.
            if (f < 1)
                Place(_grenade, Vector2.Lerp(new Vector2(0.5f, 1.15f), Land, f * f), 0.20f, f * 300f);
            else
                Hide(_grenade);

            // The burst: a white flash and a ring out.
            var e = Phase(t, Drop, Bang);
            if (e > 0 && e < 1)
            {
                // Sqrt makes the burst grow fast at first: at e = 0.25 the ring is 0.1 + 1.1 × 0.5
                // = 0.65, already half its full growth, while the flash alpha falls as (1 - e)
                // squared.
                var s = Mathf.Sqrt(e);
                Place(_flash, Land, 0.15f + 0.9f * s, 0, 0.95f * (1 - e) * (1 - e));
                Place(_ring, Land, 0.1f + 1.1f * s, 0, 0.8f * (1 - e));
            }
            else
            {
                Hide(_flash);
                Hide(_ring);
            }

            // A short shake on impact.
            if (t > Drop && t < Drop + 0.1f) Shake(0.025f);

            // The stun hits just after the blast.
            var stunned = t > Drop + 0.05f;
            // Stunned switches on 0.05 after the landing. The white tint fades back to EnemyColor
            // over the following second.
            for (var i = 0; i < _enemies.Length; i++)
            {
                // Adding i to the phase keeps the two enemies from wobbling in step; x is passed
                // as the rotation, up to ±14 degrees.
                var x = stunned ? Mathf.Sin(t * 9 + i) * 14f : 0;
                Tint(_enemies[i], stunned ? Color.Lerp(EnemyColor, Color.white, 0.35f * (1 - Phase(t, Drop, 1f))) : EnemyColor);
                Place(_enemies[i], Enemies[i], 0.24f, x);
                // Dazed: stars circle his head as long as the stun lasts, and go with him.
                for (var j = 0; j < 2; j++)
                {
                    // Stars are stored in pairs, so enemy i owns slots 2i and 2i + 1, which is why
                    // _stars holds twice as many entries as _enemies.
                    var star = _stars[i * 2 + j];
                    if (!stunned) { Hide(star); continue; }
                    // The j × π term puts the two stars of a pair on opposite sides of their small
                    // orbit.
                    var a = t * 5f + j * Mathf.PI + i;
                    Place(star, Shift(Enemies[i], new Vector2(Mathf.Cos(a) * 0.10f, 0.18f + Mathf.Sin(a) * 0.03f)), 0.06f, a * 60f, fade);
                }
            }
        }
    }
}
