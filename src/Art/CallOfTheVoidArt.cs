/*
 * Animates a three-part loop. A shot hits the player, a void opens at the player's spot and pulls
 * the enemy into it, then the player springs back. v, the time since Death, drives the void, its
 * motes and the pull, while the player's visibility is chosen from both t and v. The enemy fades
 * back in at the end, so the loop restarts with both fighters in place.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>Call of the Void: a near-fatal hit opens a void — dust streaming in,
    /// you revive at full HP — then the void crushes the attacker into itself.</summary>
    public class CallOfTheVoidArt : CardArtAnimation
    {
        private const int Motes = 10;

        private const float ShotAt = 0.2f, Shot = 0.3f;
        private const float Death = 0.5f, Hole = 1.8f;
        /// <summary>
        /// 0.5 + 1.8 + 0.9 = 3.2, so the void is open from 0.5 to 2.3 and the revival plays after
        /// that.
        /// </summary>
        protected override float Loop => Death + Hole + 0.9f;
        private const float CoreSize = 0.15f;
        private static readonly Vector2 Me = new Vector2(0.38f, 0.5f);
        private static readonly Vector2 EnemyStart = new Vector2(0.82f, 0.42f);
        private static readonly Color Purple = new Color(0.55f, 0.2f, 0.9f);

        private Image _glow, _rim, _core, _player, _enemy, _bullet, _burst, _revive;
        private readonly Image[] _motes = new Image[Motes];

        protected override void Build()
        {
            _glow = Piece("orb", new Color(0.3f, 0.05f, 0.5f));
            for (int i = 0; i < Motes; i++) _motes[i] = Piece("disc", new Color(0.8f, 0.5f, 1f));
            _enemy = Piece("player", EnemyColor);
            _player = Piece("player", PlayerColor);
            _bullet = Piece("bullet", new Color(1f, 0.7f, 0.3f));
            _burst = Piece("spark", PlayerColor);
            _rim = Piece("ring", Purple);
            _core = Piece("disc", Color.black);
            _revive = Piece("ring", PlayerColor);
        }

        protected override void Animate(float t)
        {
            // ---- The fatal hit ----
            float shotF = Phase(t, ShotAt, Shot);
            if (shotF > 0f && shotF < 1f)
                Place(_bullet, Vector2.Lerp(EnemyStart - new Vector2(0.07f, -0.02f), Me, shotF),
                    0.05f, 180f, 1f, 2f, 1f);
            else Hide(_bullet);

            // The burst follows the bullet's arrival at 0.5 and lasts 0.35.
            float hitF = Phase(t, ShotAt + Shot, 0.35f);
            if (hitF > 0f && hitF < 1f)
            {
                Place(_burst, Me, CoreSize + 0.2f * hitF, hitF * 90f, 1f - hitF, 1f, 1f);
                Shake(0.012f * (1f - hitF));
            }
            else Hide(_burst);

            // ---- The void ----
            float v = t - Death;
            bool on = v > 0f && v < Hole;
            // The void springs open over its first 0.3 and shrinks linearly over its last 0.3, as
            // v goes from 1.5 to 1.8. Shot's value serves as the ramp length at both ends.
            float scale = on ? Spring(Mathf.Clamp01(v / Shot)) * Mathf.Clamp01((Hole - v) / Shot) : 0f;

            Place(_glow, Me, 0.9f * scale, 0f, 0.35f * scale, 1f, 1f);
            Place(_rim, Me, CoreSize * 1.35f * scale * (1f + 0.08f * Mathf.Sin(t * 12f)),
                0f, 0.9f * scale, 1f, 1f);
            Place(_core, Me, CoreSize * scale * (1f + 0.05f * Mathf.Sin(t * 17f)), 0f, scale, 1f, 1f);

            // Dust streaming in along spirals.
            for (int i = 0; i < Motes; i++)
            {
                if (!on) { Hide(_motes[i]); continue; }
                // Each mote repeats every 1/0.7 ≈ 1.43 of void time, offset by a hash of its index
                // so the motes are out of step. When life wraps, the mote jumps back to the outer
                // radius.
                float life = (v * 0.7f + Hash(i)) % 1f;
                // Squaring life makes a mote drift slowly at first and then fall in fast, from
                // radius 0.40 to 0.05. Meanwhile its angle turns 7 radians, which traces the
                // spiral.
                float r = Mathf.Lerp(0.40f, 0.05f, life * life);
                float a = Hash(i + 7) * 6.28f + life * 7f;
                Place(_motes[i], Shift(Me, new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r),
                    0.03f + 0.02f * life, 0f, scale * (0.3f + 0.7f * life), 1f, 1f);
            }

            // The foe is pulled into the void.
            float pull = on ? Phase(v, 0.25f, 1.2f) : v >= Hole ? 1f : 0f;
            // pull runs while v goes from 0.25 to 1.45, and the enemy is drawn along the pull only
            // until it completes.
            if (pull < 1f)
            {
                // With e = pull², the enemy speeds up toward the centre, shrinks to a tenth of its
                // size and stretches on one axis.
                float e = pull * pull;
                var at = Vector2.Lerp(EnemyStart, Me, e);
                Place(_enemy, at, 0.18f * (1f - 0.9f * e), 0f, 1f, 1f + 0.8f * e, 1f - 0.3f * e);
            }
            else
            {
                // Gone: fades back in at the start before the loop restarts.
                float back = Phase(t, Loop - Shot, Shot);
                // The enemy fades back in over the loop's last 0.3, from 2.9 to 3.2. Between the
                // end of the pull and that point it is hidden.
                if (back > 0f) Place(_enemy, EnemyStart, 0.18f, 0f, back, 1f, 1f);
                else Hide(_enemy);
            }

            // You on your feet: revived at full HP, alive at the end.
            if (t < Death)
            {
                Place(_player, Me, 0.18f, 0f, 1f, 1f, 1f);
                Hide(_revive);
            }
            else if (v < Hole)
            {
                Hide(_player);
                Hide(_revive);
            }
            else
            {
                // Once the void closes, the player springs in over 0.4 while a ring grows from 0.2
                // to 0.5 and fades.
                float revive = Phase(v, Hole, 0.4f);
                Place(_player, Me, 0.18f * Spring(revive), 0f, 1f, 1f, 1f);
                Place(_revive, Me, 0.2f + 0.3f * revive, 0f, 1f - revive, 1f, 1f);
            }
        }
    }
}
