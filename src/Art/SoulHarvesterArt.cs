/*
 * Loops a card scene in which two player shots drain a foe's health bar, the foe dies and its soul
 * arcs back to the player, whose health bar then gains a white extra segment. Build creates the
 * images, and Animate positions, tints or hides each one from the loop time t and constants alone,
 * so any frame can be drawn without the one before it. Most later timings (skull, soul flight,
 * gain effect, shake) are offsets from the enemy's death at t = 1. Bar is the shared helper for
 * both health bars.
 */
using UnityEngine;

namespace LanroRex.Art
{
    public class SoulHarvesterArt : CardArtAnimation
    {
        private static readonly Color Soul = new(0.4f, 1f, 0.85f);
        private static readonly Color Purple = new(0.55f, 0.2f, 0.85f);
        private static readonly Color Green = new(0.3f, 0.9f, 0.3f);

        /// <summary>
        /// Fighter positions; the other spots in the scene are offsets from these, made with Shift.
        /// </summary>
        private static readonly Vector2 Me = new(0.2f, 0.32f);
        private static readonly Vector2 Enemy = new(0.78f, 0.32f);

        private const int Wisps = 3;

        /// <summary>
        /// Start times of the two shots. Each flies for Flight, so they land at 0.45 and 1.0, the
        /// same moments the enemy flashes as hit.
        /// </summary>
        private const float Shot1 = 0.2f;
        private const float Shot2 = 0.75f;
        private const float Flight = 0.25f;
        private const float SoulFlight = 0.5f;
        /// <summary>
        /// Height of the ground box, which is centred at y 0.1 so that it spans 0 to 0.2.
        /// </summary>
        private const float Floor = 0.2f;

        protected override float Loop => 3.2f;

        private UnityEngine.UI.Image _ground;
        private UnityEngine.UI.Image _glow;
        private UnityEngine.UI.Image _player;
        private UnityEngine.UI.Image _enemy;
        private UnityEngine.UI.Image _bullet;
        private UnityEngine.UI.Image _skull;
        private UnityEngine.UI.Image _soul;
        private UnityEngine.UI.Image _halo;
        private UnityEngine.UI.Image _enemyBack;
        private UnityEngine.UI.Image _enemyFill;
        private UnityEngine.UI.Image _mark;
        private UnityEngine.UI.Image _myBack;
        private UnityEngine.UI.Image _myFill;
        private UnityEngine.UI.Image _shieldBack;
        private UnityEngine.UI.Image _shieldFill;
        private UnityEngine.UI.Image[] _wisps;

        protected override void Build()
        {
            _ground = Piece("ground");
            _glow = Piece("ring", Color.white);
            _player = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            _bullet = Piece("bullet", PlayerColor);
            _enemyBack = Piece("square", new Color(0.15f, 0.15f, 0.15f));
            _enemyFill = Piece("square", Green);
            _mark = Piece("square", Purple);
            _myBack = Piece("square", new Color(0.15f, 0.15f, 0.15f));
            _myFill = Piece("square", Green);
            _shieldBack = Piece("square", new Color(0.15f, 0.15f, 0.15f));
            _shieldFill = Piece("square", Color.white);
            _skull = Piece("skull");
            _halo = Piece("orb", Soul);
            _soul = Piece("orb", Color.white);
            _wisps = new UnityEngine.UI.Image[Wisps];
            for (int i = 0; i < Wisps; i++)
                _wisps[i] = Piece("orb", Soul);
        }

        /// <summary>
        /// Draws the bar 0.2 above over. The back is full width; the fill is width * k wide and
        /// shifted left by width * (1 - k) / 2 so it stays flush with the back's left edge. For
        /// width 0.2 and k 0.5 the fill is 0.1 wide, shifted -0.05, and covers the left half. When
        /// k is zero or below, the fill is hidden.
        /// </summary>
        private void Bar(UnityEngine.UI.Image back, UnityEngine.UI.Image fill, Vector2 over, float width, float k, float alpha = 1f)
        {
            Vector2 a = Shift(over, new Vector2(0f, 0.2f));
            PlaceBox(back, a, new Vector2(width, 0.03f), 0f, alpha);
            if (k <= 0f)
            {
                Hide(fill);
                return;
            }
            PlaceBox(fill, Shift(a, new Vector2(-width * (1f - k) / 2f, 0f)), new Vector2(width * k, 0.03f), 0f, alpha);
        }

        protected override void Animate(float t)
        {
            PlaceBox(_ground, new Vector2(0.5f, 0.1f), new Vector2(Aspect * 1.1f, Floor), 0f, 1f);

            Vector2 from = Shift(Me, new Vector2(0.12f, 0.02f));
            Vector2 to = Shift(Enemy, new Vector2(-0.09f, 0.02f));
            float in1 = Phase(t, Shot1, Flight);
            float in2 = Phase(t, Shot2, Flight);
            // Uses whichever shot is mid-flight. -1 means neither is, so the bullet is hidden.
            float flew = in1 > 0f && in1 < 1f ? in1 : (in2 > 0f && in2 < 1f ? in2 : -1f);
            if (flew >= 0f)
                Place(_bullet, Vector2.Lerp(from, to, flew), 0.05f);
            else
                Hide(_bullet);

            // The enemy dies at t = 1. flash is the enemy bar's fraction: full until the first hit
            // at 0.45, 0.55 until death, then 0.2.
            float hp = 1f;
            bool dead = t >= hp;
            float flash = t < 0.45f ? 1f : (t < hp ? 0.55f : 0.2f);
            float fade = Phase(t, hp, 0.35f);
            // fade removes the enemy over 0.35 s after death. purple rises over the last 0.3 s of
            // the loop and brings the enemy and its bar back, through alive and the bar alpha, so
            // they are in place when the loop starts again.
            float purple = Phase(t, Loop - 0.3f, 0.3f);
            float alive = dead ? Mathf.Max(1f - fade, purple) : 1f;

            bool hit = (t >= 0.45f && t < 0.55f) || (t >= hp && t < hp + 0.1f);
            // After death the enemy is tinted Purple until purple starts, then EnemyColor again.
            // During either hit window it is pushed 60% toward white.
            Tint(_enemy, Color.Lerp(dead && purple <= 0f ? Purple : EnemyColor, Color.white, hit ? 0.6f : 0f));
            Place(_enemy, Enemy, 0.22f, 0f, alive);

            if (!dead || purple > 0f)
            {
                // While the enemy is returning, the bar shows full and fades in with purple
                // instead of showing damage.
                Bar(_enemyBack, _enemyFill, Enemy, 0.2f, purple > 0f ? 1f : flash, purple > 0f ? purple : 1f);
                Vector2 spot = Shift(Enemy, new Vector2(-0.05f, 0.2f));
                PlaceBox(_mark, spot, new Vector2(0.008f, 0.05f), 0f, purple > 0f ? purple : 1f);
            }
            else
            {
                Hide(_enemyBack);
                Hide(_enemyFill);
                Hide(_mark);
            }

            if (dead && t < hp + 1.1f)
            {
                // r is seconds since death. The skull rises 0.12 per second, springs to size over
                // its first third of a second, fades from r = 0.8 over 0.3 s, and is hidden from r
                // = 1.1.
                float r = t - hp;
                Place(_skull, Shift(Enemy, new Vector2(0f, 0.12f + 0.12f * r)), 0.14f * Spring(Mathf.Min(1f, r * 3f)), 0f, 1f - Phase(r, 0.8f, 0.3f));
            }
            else
                Hide(_skull);

            // Soul flight starts 0.1 s after death and lasts SoulFlight, so it ends at t = 1.6.
            float ride = Phase(t, hp + 0.1f, SoulFlight);
            if (ride > 0f && ride < 1f)
            {
                Vector2 peak = new(0.5f * (Me.x + Enemy.x), 0.85f);
                // The nested Lerps trace a quadratic Bézier from Enemy, through the control point
                // peak (x 0.49, y 0.85), to Me. At ride 0.5 the soul is at x 0.49, y 0.585.
                Vector2 now = Vector2.Lerp(Vector2.Lerp(Enemy, peak, ride), Vector2.Lerp(peak, Me, ride), ride);
                Place(_soul, now, 0.05f);
                Place(_halo, now, 0.11f + 0.02f * Mathf.Sin(t * 30f), 0f, 0.5f);
            }
            else
            {
                Hide(_soul);
                Hide(_halo);
            }

            // The gain shows once the soul has landed (t of 1.6 or more) and stops when the
            // end-of-loop reset begins.
            bool felt = ride >= 1f && purple <= 0f;
            float gain = felt ? Spring(Phase(t, hp + 0.1f + SoulFlight, 0.4f)) : 0f;

            Place(_player, Me, 0.22f);
            float grow = felt ? 0.5f * Mathf.Clamp01(gain) : 0f;
            // share is the green fraction of the bar. With gain at 1, grow is 0.5 and share is 1 /
            // 1.5, about 0.67, which leaves 0.2 * 0.33, about 0.067 of bar width, for the white
            // segment.
            float share = felt ? 1f / (1f + grow) : 0.5f;
            Bar(_myBack, _myFill, Me, 0.2f, share);

            if (felt)
            {
                Vector2 bar = Shift(Me, new Vector2(0f, 0.2f));
                float gained = 0.2f * (1f - share);
                // The white segment is centred gained / 2 inside the bar's right end at +0.1, so
                // it fills exactly the part the green fill no longer covers.
                PlaceBox(_shieldFill, Shift(bar, new Vector2(0.1f - gained / 2f, 0f)), new Vector2(gained, 0.03f));
                Hide(_shieldBack);
                Place(_glow, Me, 0.34f + 0.01f * Mathf.Sin(t * 5f), 0f, 0.55f);
                for (int i = 0; i < Wisps; i++)
                {
                    // Wisps are spaced 120 degrees apart and circle at 4 rad/s on an ellipse 0.17
                    // wide and 0.07 tall around the player.
                    float angle = t * 4f + i * Mathf.PI * 2f / Wisps;
                    Place(_wisps[i], Shift(Me, new Vector2(Mathf.Cos(angle) * 0.17f, Mathf.Sin(angle) * 0.07f)), 0.035f, 0f, 0.9f);
                }
            }
            else
            {
                Hide(_glow);
                Hide(_shieldBack);
                Hide(_shieldFill);
                foreach (UnityEngine.UI.Image wisp in _wisps)
                    Hide(wisp);
            }

            // Shakes during the first 0.15 s after death.
            if (t >= hp && t < hp + 0.15f)
                Shake(0.02f);
        }
    }
}
