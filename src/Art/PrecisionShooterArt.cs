/*
 * A single aimed shot. Over Aim (1.2) a glow grows at the shooter's hand and a rotating scope
 * closes in on the enemy. A bullet then flies in Fly (0.2), and from 1.4 the enemy spins off on an
 * arc while fading. The three windows charge, flight and ko are computed up front and drive every
 * placement.
 */
using UnityEngine;

namespace LanroRex.Art
{
    public class PrecisionShooterArt : CardArtAnimation
    {
        private static readonly Color Charge = new Color(1f, 0.8f, 0.3f);
        private static readonly Vector2 Me = new Vector2(0.18f, 0.3f);
        private static readonly Vector2 Enemy = new Vector2(0.78f, 0.34f);
        private const float Aim = 1.2f, Fly = 0.2f;

        private UnityEngine.UI.Image _me, _enemy, _glow, _scope, _bullet;
        protected override float Loop => 2.3f;

        protected override void Build()
        {
            _glow = Piece("orb", Charge);
            _me = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            _scope = Piece("scope");
            _bullet = Piece("bullet", Charge);
        }

        protected override void Animate(float t)
        {
            float charge = Phase(t, 0f, Aim);
            float flight = Phase(t, Aim, Fly);
            float ko = Phase(t, 1.4f, 0.6f);

            // Crosshair tightens as you draw the shot
            Vector2 hand = Shift(Me, new Vector2(0.11f, 0.03f));
            Place(_me, Me, 0.26f);
            // The glow fades out as the bullet flies, because flight cancels the charge.
            float aura = charge * (1f - flight);
            Place(_glow, hand, 0.08f + 0.22f * aura * (1f + 0.06f * Mathf.Sin(t * 25f)), 0f,
                0.85f * aura);
            // The scope shrinks from 0.5 to 0.24 and turns up to 90 degrees. It fades in over the
            // first 0.2 and out during the flight.
            Place(_scope, Enemy, Mathf.Lerp(0.5f, 0.24f, EaseOut(charge)), charge * 90f,
                (1f - flight) * Phase(t, 0f, Fly));

            // One bullet. No dust, no smoke, no miss.
            if (flight > 0f && flight < 1f)
                Place(_bullet, Vector2.Lerp(hand, Enemy, flight), Fly, 0f, 1f, 1.6f);
            else
                Hide(_bullet);

            // The enemy follows a parabola: x gains 0.3*ko while y rises by Fly*ko and falls by
            // 0.3*ko². At ko=1 it ends 0.3 right and 0.1 lower.
            Vector2 off = new Vector2(Enemy.x + 0.3f * ko, Enemy.y + Fly * ko - 0.3f * ko * ko);
            Place(_enemy, off, 0.26f, -ko * 300f, 1f - ko);
            if (t > 1.4f && t < 1.5f) Shake(0.02f);
        }
    }
}
