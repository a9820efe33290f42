/*
 * Plays a charge-then-fire cycle lasting 1.68: 1.0 of charging, 0.18 of beam, then 0.5 of
 * aftermath. Animate derives every piece from t. The firing flag drives the player's recoil, the
 * beam, the impact spark and the shake. The settle value runs from t = 1.0 to 1.4 and drives both
 * the enemy's knockback and the expanding muzzle ring, so the two stay in step.
 */
using UnityEngine;
using UnityEngine.UI;
using Vector2 = UnityEngine.Vector2;
using Image = UnityEngine.UI.Image;
using Mathf = UnityEngine.Mathf;
using Color = UnityEngine.Color;

namespace LanroRex.Art
{
    /// <summary>
    /// Railgun: a charge gathers at the muzzle, then a single beam crosses the
    /// whole stage and knocks the enemy back.
    /// </summary>
    public class RailgunArt : CardArtAnimation
    {
        private static readonly Vector2 Me = new Vector2(0.18f, 0.42f);
        private static readonly Vector2 Enemy = new Vector2(0.82f, 0.42f);
        private static readonly Color Rail = new Color(0.6f, 0.9f, 1f);

        private const float Charge = 1.0f;
        private const float BeamTime = 0.18f;

        private Image _player, _enemy;
        private Image _charge, _core, _beam, _ring, _hit;

        protected override float Loop { get { return Charge + BeamTime + 0.5f; } }

        protected override void Build()
        {
            _enemy = Piece("player", EnemyColor);
            _player = Piece("player", PlayerColor);
            _beam = Piece("beam", Rail);
            _ring = Piece("ring", Rail);
            _charge = Piece("orb", Rail);
            _core = Piece("orb", Color.white);
            _hit = Piece("spark", Color.white);
        }

        protected override void Animate(float t)
        {
            Vector2 gun = Me + new Vector2(0.1f, 0.01f);
            bool firing = t >= Charge && t < Charge + BeamTime;
            float settle = Phase(t, Charge, 0.4f);

            Place(_player, Me + new Vector2(firing ? -0.025f : 0f, 0f), 0.2f);
            // Knockback rises and falls as sin(settle·π): at settle 0.5 (t = 1.2) the enemy is
            // 0.03 to the right and tilted by -15, and it is back at rest by t = 1.4.
            Place(_enemy, Enemy + new Vector2(settle > 0 && settle < 1 ? 0.03f * Mathf.Sin(settle * Mathf.PI) : 0f, 0f),
                0.2f, -15f * (settle > 0 && settle < 1 ? Mathf.Sin(settle * Mathf.PI) : 0f), 1f, 1f, 1f);

            // Charge: a flickering orb gathers and grows at the muzzle.
            if (t < Charge)
            {
                float gather = Phase(t, 0.05f, 0.95f);
                float flicker = 0.85f + 0.15f * Mathf.Sin(t * 60f);
                // Squaring gather makes the orb swell slowly at first, then fast: halfway (gather
                // 0.5) its size is 0.03 + 0.11 × 0.25 = 0.0575, and it reaches 0.14 at t = 1.0.
                Place(_charge, gun, 0.03f + 0.11f * gather * gather, 0f, 0.5f * gather * flicker);
                Place(_core, gun, 0.015f + 0.04f * gather, 0f, gather);
            }
            else { Hide(_charge); Hide(_core); }

            // The beam, thinning and fading while it fires.
            if (firing)
            {
                float fade = 1f - Phase(t, Charge, BeamTime);
                // The beam runs from the muzzle (gun.x = 0.28) to 1.05, past the right edge, so
                // its length is 0.77 scaled by Aspect and its centre is the midpoint 0.665; its
                // thickness shrinks from 0.07 to 0.01 as fade drops.
                float across = ((1.05f - gun.x) * Aspect);
                PlaceBox(_beam, new Vector2((gun.x + 1.05f) / 2f, gun.y), new Vector2(across, 0.06f * fade + 0.01f), 0f, 0.6f + 0.4f * fade);
                Place(_hit, Enemy, 0.14f, t * 900f, fade, 1f, 1f);
                Shake(0.012f * fade);
            }
            else { Hide(_beam); Hide(_hit); }

            // A ring expands from the muzzle after the shot.
            if (settle > 0 && settle < 1) Place(_ring, gun, 0.05f + 0.15f * settle, 0f, 1f - settle, 1f, 1f);
            else Hide(_ring);
        }
    }
}
