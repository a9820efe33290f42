/*
 * Animates a railgun shot. A two-layer orb charges at the muzzle for one second, and then a beam
 * spans from the muzzle past the right edge for 0.18 s. A ring expands at the muzzle and the enemy
 * recoils. Loop is derived from the constants: 1 + 0.18 + 0.5 = 1.68 s.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    public class RailgunArt : CardArtAnimation
    {
        private static readonly Vector2 Me = new Vector2(0.18f, 0.42f);
        private static readonly Vector2 Enemy = new Vector2(0.82f, 0.42f);
        private static readonly Color Rail = new Color(0.6f, 0.9f, 1f);

        private const float Charge = 1f, BeamTime = 0.18f;

        private Image _player, _enemy, _charge, _core, _beam, _ring, _hit;
        protected override float Loop => Charge + BeamTime + 0.5f;

        protected override void Build()
        {
            _enemy = Piece("player", EnemyColor);
            _player = Piece("player", PlayerColor);
            _beam = Piece("beam", Rail);
            _ring = Piece("ring", Rail);
            var c = Piece("orb", Rail);
            _charge = c;
            _core = Piece("orb", Color.white);
            _hit = Piece("spark", Color.white);
        }

        protected override void Animate(float t)
        {
            var at = Me + new Vector2(0.1f, 0.01f);
            var fired = t >= Charge && t < Charge + BeamTime;
            var flash = Phase(t, Charge, 0.4f);

            // Charging: the ball grows and flickers.
            Place(_player, Me + new Vector2(fired ? -0.025f : 0f, 0f), 0.2f);
            if (t < Charge)
            {
                // Growth starts 0.05 s in and reaches full just as Charge ends.
                var k = Phase(t, 0.05f, Charge - 0.05f);
                // This flicker multiplier swings between 0.7 and 1.
                var wide = 0.85f + 0.15f * Mathf.Sin(t * 60f);
                Place(_charge, at, 0.03f + 0.11f * k * k, 0f, 0.5f * k * wide);
                Place(_core, at, 0.015f + 0.04f * k, 0f, k);
            }
            else
            {
                Hide(_charge);
                Hide(_core);
            }

            if (fired)
            {
                var fade = 1f - Phase(t, Charge, BeamTime);
                // The beam spans from the muzzle to x 1.05, beyond the right edge. Its length is
                // scaled by Aspect and its centre is the midpoint. With at.x 0.28 the centre is
                // 0.665 and the length is 0.77 * Aspect.
                var length = (1.05f - at.x) * Aspect;
                PlaceBox(_beam, new Vector2((at.x + 1.05f) / 2f, at.y),
                         new Vector2(length, 0.06f * fade + 0.01f), 0f, 0.6f + 0.4f * fade);
                Place(_hit, Enemy, 0.14f, t * 900f, fade, 1f, 1f);
                Shake(0.012f * fade);
            }
            else
            {
                Hide(_beam);
                Hide(_hit);
            }

            // The ring grows from 0.05 to 0.2 over the 0.4 s after firing.
            if (flash > 0f && flash < 1f)
                Place(_ring, at, 0.05f + 0.15f * flash, 0f, 1f - flash);
            else Hide(_ring);

            // Recoil rises and falls along one sine hump over the same 0.4 s.
            var recoil = flash > 0f && flash < 1f ? Mathf.Sin(flash * Mathf.PI) : 0f;
            Place(_enemy, Enemy + new Vector2(0.03f * recoil, 0f), 0.2f, -15f * recoil);
        }
    }
}
