/*
 * Animates a concussion grenade. The player throws it in an arc to a point just short of the
 * enemy, and a yellow ring bursts there. The enemy then wobbles with stars over his head, yet from
 * 1.6 still fires a bullet back toward the player. The constants set the timeline within the 2.6
 * loop, and a shared fade factor dims the stars and the bullet during the final 0.3. The player is
 * drawn at full alpha throughout.
 */
using UnityEngine;

namespace LanroRex.Art
{
    public class ConcussionGrenadeArt : CardArtAnimation
    {
        private const float Throw = 0.6f;
        private const float Ring = 0.35f;
        private const float Shot = 1.6f;
        private static readonly Color Yellow = new Color(1.00f, 0.85f, 0.20f);
        private static readonly Vector2 Me = new Vector2(0.2f, 0.28f);
        private static readonly Vector2 Enemy = new Vector2(0.75f, 0.28f);

        private UnityEngine.UI.Image _me;
        private UnityEngine.UI.Image _enemy;
        private UnityEngine.UI.Image _grenade;
        private UnityEngine.UI.Image _ring;
        private readonly UnityEngine.UI.Image[] _stars = new UnityEngine.UI.Image[3];
        private UnityEngine.UI.Image _bullet;

        protected override float Loop => 2.6f;

        protected override void Build()
        {
            _ring = Piece("orb", Yellow);
            _me = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            _grenade = Piece("concussiongrenade");
            _bullet = Piece("bullet", EnemyColor);
            for (var i = 0; i < _stars.Length; i++) _stars[i] = Piece("twinkle", Yellow);
        }

        protected override void Animate(float t)
        {
            var fade = 1f - Phase(t, Loop - 0.3f, 0.3f);
            Place(_me, Me, 0.26f, 0, 1);

            // Throw: an arc from him to just short of the enemy.
            var arc = Phase(t, 0f, Throw);
            // m is both the end of the arc and the centre of the burst, so the ring appears where
            // the grenade stopped.
            var m = Shift(Enemy, new Vector2(-0.08f, -0.06f));
            if (arc < 1)
            {
                // The straight lerp is lifted by a sine hump that peaks at 0.30 mid-throw, which
                // gives the arc; the grenade turns 540 degrees, one and a half turns, in the air.
                var p = Vector2.Lerp(Shift(Me, new Vector2(0.10f, 0.08f)), m, arc) + Vector2.up * Mathf.Sin(arc * Mathf.PI) * 0.30f;
                Place(_grenade, p, 0.14f, -arc * 540f);
            }
            else
            {
                Hide(_grenade);
            }

            // The burst: a yellow ring where it went off.
            var e = Phase(t, Throw, Ring);
            if (e > 0 && e < 1)
                Place(_ring, m, 0.1f + 0.7f * Mathf.Sqrt(e), 0, 0.9f * (1 - e));
            else
                Hide(_ring);
            if (t > Throw && t < Throw + 0.08f) Shake(0.015f);

            // Stunned: shaking in place, with stars over his head.
            var stunned = t > Throw ? fade : 0f;
            // stunned doubles as the stars' alpha: it is 0 before the grenade lands, then follows
            // the end-of-loop fade. x rocks the enemy by up to ±12 degrees while stunned is above
            // 0.
            var x = stunned > 0 ? Mathf.Sin(t * 9) * 12f : 0;
            Place(_enemy, Enemy, 0.26f, x);
            for (var i = 0; i < _stars.Length; i++)
            {
                if (stunned <= 0) { Hide(_stars[i]); continue; }
                // Spacing by 2π / count puts the three stars 120 degrees apart around the head.
                var a = t * 5f + i * Mathf.PI * 2f / _stars.Length;
                Place(_stars[i], Shift(Enemy, new Vector2(Mathf.Cos(a) * 0.12f, 0.20f + Mathf.Sin(a) * 0.035f)), 0.07f, a * 60f, stunned);
            }

            // His shot flies back toward the player.
            var fire = Phase(t, Shot, 0.8f);
            if (fire > 0 && fire < 1)
            {
                var shooter = Shift(Enemy, new Vector2(-0.10f, 0.02f));
                // The bullet runs from just left of the enemy to a point 0.45 above the player,
                // tilted 150 degrees.
                Place(_bullet, Vector2.Lerp(shooter, new Vector2(Me.x - 0.05f, Me.y + 0.45f), fire), 0.07f, 150f, fade);
            }
            else
            {
                Hide(_bullet);
            }
        }
    }
}
