/*
 * Loops a 2.6 s exchange between two players. The left player's bullet crosses to the right
 * player, who flashes and flinches on impact. Five blood drops then arc back to the shooter, who
 * flushes red and swells while a heart rises over him. Every window is chained from ShootAt and
 * ShotTime through healAt, so changing either shifts the whole sequence.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    // Two players: the health shot flies from left to right and the bleed-back
    // wells the other way, as slow drops, into the one who fired it.
    public class LeechArt : CardArtAnimation
    {
        private static readonly Vector2 Left = new Vector2(0.2f, 0.32f);
        private static readonly Vector2 Right = new Vector2(0.8f, 0.32f);
        private static readonly Color Blood = new Color(0.85f, 0.1f, 0.15f);
        private const int Drops = 5;
        private const float PlayerSize = 0.22f;
        private const float ShootAt = 0.3f;
        private const float ShotTime = 0.35f;
        private const float DrainTime = 0.8f;

        private Image _left;
        private Image _right;
        private Image _bullet;
        private Image _heart;
        private Image[] _drops;

        protected override float Loop => 2.6f;

        protected override void Build()
        {
            _left = Piece("player", PlayerColor);
            _right = Piece("player", EnemyColor);
            _bullet = Piece("bullet", PlayerColor);
            _drops = new Image[Drops];
            for (var i = 0; i < Drops; i++) _drops[i] = Piece("orb", Blood);
            _heart = Piece("heart");
        }

        protected override void Animate(float t)
        {
            var shot = Phase(t, ShootAt, ShotTime);
            // Impact time, 0.3 + 0.35 = 0.65 s. The drain, the target's flash and the grin are all
            // timed from here.
            const float healAt = ShootAt + ShotTime;
            var drain = Phase(t, healAt, DrainTime);
            // The grin starts at 0.65 + 0.56 = 1.21 s and runs 0.6 s.
            var grin = Phase(t, healAt + 0.56f, 0.6f);

            // sin(grin·π) rises from 0 to a peak at grin 0.5 and returns to 0, so the red tint and
            // the 10% swell both come and go.
            Tint(_left, Color.Lerp(PlayerColor, new Color(1f, 0.35f, 0.3f), Mathf.Sin(grin * Mathf.PI)));
            Place(_left, Left, PlayerSize * (1f + 0.1f * Mathf.Sin(grin * Mathf.PI)));

            // Half a sine over the first 0.3 s after impact. It lightens the target up to 60%
            // white and nudges it right.
            var hit = Mathf.Sin(Phase(t, healAt, 0.3f) * Mathf.PI);
            Tint(_right, Color.Lerp(EnemyColor, Color.white, hit * 0.6f));
            Place(_right, Right + new Vector2(0.02f * hit, 0f), PlayerSize);

            // Drawn only while the shot is strictly mid-flight, hidden before and after.
            if (shot > 0f && shot < 1f)
                Place(_bullet, Vector2.Lerp(Left + new Vector2(0.08f, 0f), Right - new Vector2(0.08f, 0f), shot), 0.07f);
            else Hide(_bullet);

            for (var i = 0; i < Drops; i++)
            {
                // Drop i starts when drain reaches 0.1·i and spans 0.6 of it. The last drop, i =
                // 4, runs from 0.4 to 1.0, so every drop finishes within the drain.
                var f = Phase(drain, i * 0.1f, 0.6f);
                if (f <= 0f || f >= 1f) { Hide(_drops[i]); continue; }
                // Slow forward arc: up, then back to the source.
                var pos = Vector2.Lerp(Right, Left, EaseInOut(f))
                          + new Vector2(0f, Mathf.Sin(f * Mathf.PI) * (0.12f + 0.04f * i));
                // The arc height grows with the index, from 0.12 for the first drop to 0.28 for
                // the last, so the drops don't overlap.
                Place(_drops[i], pos, 0.05f);
            }

            // The grin: a heart rising over the shooter.
            if (grin > 0f && grin < 1f)
                Place(_heart, Left + new Vector2(0f, 0.132f + 0.15f * grin), 0.12f * Spring(grin), 0f, 1f - grin * grin);
            else Hide(_heart);
        }
    }
}
