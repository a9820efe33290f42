/*
 * Animates a shield of two bubbles orbiting the player. An enemy bullet pops one of them, a ring
 * bursts outward, and the bubble springs back later in the loop. All timing comes from t measured
 * against ShotAt, Flight and BackAt. The orbit angle is measured from orbitStart, so the popped
 * bubble sits exactly where the bullet aims.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>Bubble Shield: bubbles ride around the player; a hit blows one away and
    /// it returns a moment later.</summary>
    public class BubbleShieldArt : CardArtAnimation
    {
        private const float PlayerSize = 0.22f, Orbit = 0.20f;
        private const float ShotAt = 0.6f, Flight = 0.45f, BackAt = 2.2f;
        private const float BubbleSize = 0.09f;
        protected override float Loop => 3f;

        private static readonly Vector2 Player = new Vector2(0.30f, 0.35f);
        private static readonly Vector2 Enemy = new Vector2(0.85f, 0.35f);
        private static readonly Color BubbleColor = new Color(0.6f, 0.9f, 1f);

        private Image _player, _enemy, _bubble, _other, _bullet, _ring;

        protected override void Build()
        {
            _player = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            _bubble = Piece("bubble", BubbleColor);
            _other = Piece("bubble", BubbleColor);
            _bullet = Piece("bullet", Color.white);
            _ring = Piece("bubble", BubbleColor);
        }

        protected override void Animate(float t)
        {
            Place(_player, Player, PlayerSize, 0f, 1f, 1f, 1f);
            Place(_enemy, Enemy, PlayerSize, 0f, 1f, 1f, 1f);

            const float orbitStart = ShotAt + Flight;
            // The bubbles make one turn per second, with the angle at zero at orbitStart (1.05),
            // so bubble a sits at Player + (Orbit, 0) just as the bullet lands. Over the 3-second
            // loop the angle moves exactly three turns, so the orbit joins up where the loop
            // wraps.
            float ang = (t - orbitStart) * Mathf.PI * 2f;
            var a = Shift(Player, new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * Orbit);
            // b is a mirrored through the player, so the two bubbles always stay on opposite
            // sides.
            var b = Shift(Player, new Vector2(-Mathf.Cos(ang), -Mathf.Sin(ang)) * Orbit);

            // The bubble riding on the opposite side.
            Place(_other, b, BubbleSize, 0f, 0.9f, 1f, 1f);

            // The one the enemy bullet blows away, then grows back in.
            if (t >= orbitStart && t < BackAt) Hide(_bubble);
            else
            {
                // Before the hit the bubble is drawn at full size; from BackAt it grows back in
                // over 0.3 along Spring.
                float returned = t >= BackAt ? Spring(Phase(t, BackAt, 0.3f)) : 1f;
                Place(_bubble, a, BubbleSize * returned, 0f, 0.9f, 1f, 1f);
            }

            float fly = Phase(t, ShotAt, Flight);
            if (t >= ShotAt && t < orbitStart)
            {
                // The bullet's target is the fixed spot that bubble a reaches at orbitStart, not
                // the moving bubble itself.
                var near = Shift(Player, new Vector2(Orbit, 0f));
                Place(_bullet, Vector2.Lerp(Enemy - new Vector2(0.07f, 0f), near, fly),
                    0.05f, 180f, 1f, 2f, 1f);
            }
            else Hide(_bullet);

            // The hit bubble bursts outward.
            float back = Phase(t, orbitStart, 0.3f);
            if (t >= orbitStart && back < 1f)
            {
                // From 1.05 to 1.35 the ring grows from bubble size to the orbit radius while
                // fading out.
                Place(_ring, Shift(Player, new Vector2(Orbit, 0f)), Mathf.Lerp(BubbleSize, Orbit, back),
                    0f, 1f - back, 1f, 1f);
            }
            else Hide(_ring);
        }
    }
}
