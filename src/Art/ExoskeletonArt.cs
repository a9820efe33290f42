/*
 * Loops a player behind a gold shield orb while a foe shoots at it. Four bullets land 0.35 s
 * apart. Each landing flashes the orb and dims it, and the last one breaks it into eight shards.
 * From RegrowAt the orb springs back. Animate first counts how many shots have landed by t and
 * when the latest one landed. The shield, ripple and mote sections all read those two values, so
 * the bullet loop must run first. Motes orbit the orb and fade with it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    public class ExoskeletonArt : CardArtAnimation
    {
        private const int Shots = 4;
        private const int ShardCount = 8;
        /// <summary>
        /// The shots land at 0.55, 0.9, 1.25 and 1.6 s. The shatter runs from 1.6 to 2.4 s, ahead
        /// of the regrowth at 2.6 s.
        /// </summary>
        private const float FirstShot = 0.3f;
        private const float Interval = 0.35f;
        private const float Flight = 0.25f;
        private const float RegrowAt = 2.6f;
        private const float RegrowTime = 0.8f;
        private const float Floor = 0.2f;

        private static readonly Color Gold = new Color(1f, 0.88f, 0.5f);
        private static readonly Vector2 Me = new Vector2(0.24f, 0.32f);
        private static readonly Vector2 Enemy = new Vector2(0.84f, 0.32f);

        private Image _ground;
        private Image _player;
        private Image _enemy;
        private Image _orb;
        private Image _ripple;
        private Image[] _bullets;
        private Image[] _shards;
        private Image[] _motes;

        protected override float Loop => 3.6f;

        protected override void Build()
        {
            _ground = Piece("ground");
            _bullets = new Image[Shots];
            for (int k = 0; k < Shots; k++) _bullets[k] = Piece("bullet", EnemyColor);
            _player = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            _orb = Piece("shieldorb", Gold);
            _motes = new Image[4];
            for (int k = 0; k < _motes.Length; k++) _motes[k] = Piece("twinkle", new Color(1f, 0.97f, 0.85f));
            _ripple = Piece("ring", Gold);
            _shards = new Image[ShardCount];
            for (int k = 0; k < ShardCount; k++) _shards[k] = Piece("shard", Gold);
        }

        protected override void Animate(float t)
        {
            // The ground's width is scaled by Aspect.
            PlaceBox(_ground, new Vector2(0.5f, 0.1f), new Vector2(Aspect * 1.1f, Floor));

            Place(_player, Me, 0.22f);
            // The foe tilts 4 degrees while it is firing, from 0.3 to 1.7 s.
            Place(_enemy, Enemy, 0.22f, t > FirstShot && t < FirstShot + Shots * Interval ? 4f : 0f);

            // The shots chip the shield down as they land.
            Vector2 muzzle = Shift(Me, new Vector2(0.225f, 0.02f));
            Vector2 foe = Shift(Enemy, new Vector2(-0.12f, 0.02f));
            // landedAt ends the loop holding the latest landing time, or -1 if no shot has landed
            // yet.
            int landed = 0;
            float landedAt = -1f;
            for (int k = 0; k < Shots; k++)
            {
                float at = FirstShot + k * Interval;
                float f = Phase(t, at, Flight);
                // Each bullet travels from the foe toward the player's muzzle.
                if (f > 0f && f < 1f) Place(_bullets[k], Vector2.Lerp(foe, muzzle, f), 0.05f, 180f);
                else Hide(_bullets[k]);
                if (t >= at + Flight) { landed += 1; landedAt = at + Flight; }
            }

            // whole is 1 at the moment a shot lands and fades to 0 over 0.25 s. It stays 0 until
            // the first shot lands.
            float whole = landedAt >= 0f ? 1f - Phase(t, landedAt, Flight) : 0f;

            // The orb is gone only between the fourth landing at 1.6 s and RegrowAt.
            bool broken = landed >= Shots && t < RegrowAt;
            float back = t >= RegrowAt ? Spring(Phase(t, RegrowAt, RegrowTime)) : 1f;
            // Each hit cuts intact by 0.17, so after three hits it is 0.49. It resets to 1 once
            // regrowth starts.
            float intact = t >= RegrowAt ? 1f : 1f - 0.17f * landed;

            if (broken) { Hide(_orb); foreach (var m in _motes) Hide(m); }
            else
            {
                float orbSize = 0.5f * back * (1f + 0.08f * whole);
                Color glow = Color.Lerp(Gold, Color.white, whole);
                Tint(_orb, glow);
                // back is capped at 1 for the opacity, so alpha cannot pass 1 even if back does.
                float reveal = Mathf.Min(1f, back);
                // The flash can push alpha up to the cap. Just after the first hit, 0.9·0.83 + 0.3
                // ≈ 1.05, which is clamped to 1.
                Place(_orb, Me, orbSize, 0f, Mathf.Min(1f, 0.9f * intact + 0.3f * whole) * reveal);

                // Four motes orbit it.
                for (int k = 0; k < _motes.Length; k++)
                {
                    // Neighbouring motes spin in opposite directions at speeds that rise with k.
                    float spin = t * (1.6f + 0.6f * k) * (k % 2 == 0 ? 1f : -1f) + k * 1.7f;
                    // Scaling the horizontal radius by 150/192, the same 0.78125 ratio given to
                    // the ripple, makes the motes trace an ellipse.
                    Vector2 off = Shift(Me, new Vector2(
                        Mathf.Cos(spin) * orbSize * 0.43f * 150f / 192f,
                        Mathf.Sin(spin) * orbSize * 0.43f));
                    float twinkle = 0.5f + 0.5f * Mathf.Sin(t * (7f + k) + k);
                    Place(_motes[k], off, 0.03f + 0.03f * twinkle, t * 90f,
                        (0.35f + 0.6f * twinkle) * intact * reveal);
                }
            }

            // Each bullet snapping off prints a ring as it is knocked back.
            float ripple = landedAt >= 0f && landed < Shots ? Phase(t, landedAt, 0.3f) : 0f;
            // The ripple follows only the latest landing. It is off once all four shots have
            // landed, so the final hit shows the shatter instead.
            if (ripple > 0f && ripple < 1f)
                Place(_ripple, Me, 0.5f * (1f + 0.35f * ripple), 0f, 0.8f * (1f - ripple), 0.78125f);
            else Hide(_ripple);

            // The shield splits into shards that arc and sink.
            float shatter = Phase(t, FirstShot + (Shots - 1) * Interval + Flight, RegrowTime);
            // The shards start on the shield's edge at angles of (k + 0.5)·45°. They move 0.18
            // further out and sink by 0.25·shatter², so each one falls in an arc.
            for (int k = 0; k < ShardCount; k++)
            {
                if (shatter <= 0f || shatter >= 1f) { Hide(_shards[k]); continue; }
                float angle = (k + 0.5f) * Mathf.PI * 2f / ShardCount;
                Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (0.225f + 0.18f * shatter)
                              + new Vector2(0f, -0.25f * shatter * shatter);
                Place(_shards[k], Shift(Me, dir), 0.05f, 400f * shatter * (k % 2 == 0 ? 1f : -1f),
                    1f - shatter * shatter);
            }

            // A small shake over the first 30% of the shatter.
            if (shatter > 0f && shatter < 0.3f) Shake(0.02f * (1f - shatter / 0.3f));
        }
    }
}
