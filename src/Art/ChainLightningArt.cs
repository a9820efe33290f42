/*
 * Plays a two-second loop in which the player fires one bullet at the first of three enemies and a
 * bolt then hops along the enemies in order. Animate works everything out from the loop time t:
 * the bullet, a spark on the first hit, one beam per pair of neighbouring enemies, and a glow
 * array that these fill and that then tints and jitters each enemy.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Chain lightning. A bullet hits the first enemy, and the arc then jumps
    /// from body to body, each one lighting up as it is struck.
    /// </summary>
    public class ChainLightningArt : CardArtAnimation
    {
        private static readonly Vector2 Me = new Vector2(0.12f, 0.32f);
        /// <summary>
        /// Order matters: the bullet flies to the first entry, and each beam joins an entry to the
        /// one after it.
        /// </summary>
        private static readonly Vector2[] Enemies = new Vector2[]
        {
            new Vector2(0.45f, 0.32f),
            new Vector2(0.68f, 0.56f),
            new Vector2(0.88f, 0.32f),
        };
        private static readonly Color Bolt = new Color(0.6f, 0.85f, 1f);
        private const float Floor = 0.20f;
        private const float ShootAt = 0.2f;
        private const float Flight = 0.35f;
        private const float Jump = 0.18f;

        private Image _ground;
        private Image _player;
        private Image _bullet;
        private Image[] _enemies;
        private Image[] _bolts;
        private Image _spark;

        protected override float Loop => 2f;

        protected override void Build()
        {
            _ground = Piece("ground");
            _player = Piece("player", CardArtAnimation.PlayerColor);
            _enemies = new Image[Enemies.Length];
            for (var i = 0; i < Enemies.Length; i++)
                _enemies[i] = Piece("player", CardArtAnimation.EnemyColor);
            // There is one beam for each gap between neighbouring enemies, so three enemies get
            // two beams.
            _bolts = new Image[Enemies.Length - 1];
            for (var i = 0; i < _bolts.Length; i++)
                _bolts[i] = Piece("beam", Bolt);
            _bullet = Piece("bullet", new Color(1f, 0.85f, 0.25f));
            _spark = Piece("spark", Bolt);
        }

        protected override void Animate(float t)
        {
            PlaceBox(_ground, new Vector2(0.5f, Floor * 0.5f),
                new Vector2(Aspect * 1.1f, Floor), 0f, 1f);
            var p = Shift(Me, new Vector2(0.12f, 0.06f));

            // The impact time is ShootAt plus Flight (0.2 + 0.35), so the spark starts just as the
            // bullet arrives.
            const float hit = 0.55f;
            var flyto = CardArtAnimation.Phase(t, ShootAt, Flight);
            if (flyto > 0f && flyto < 1f)
                Place(_bullet, Vector2.Lerp(p, Enemies[0], flyto), 0.055f, 0f, 1f, 1f, 1f);
            else CardArtAnimation.Hide(_bullet);

            // How lit each body is. The arc arrives and fades, and the next jump
            // lights the next one.
            var glow = new float[Enemies.Length];

            var first = CardArtAnimation.Phase(t, hit, 0.3f);
            glow[0] = first > 0f && first < 1f ? 1f - first : 0f;
            if (first > 0f && first < 1f)
                Place(_spark, Enemies[0], 0.15f * CardArtAnimation.Spring(first), 0f, 1f - first, 1f, 1f);
            else CardArtAnimation.Hide(_spark);

            for (var i = 0; i < _bolts.Length; i++)
            {
                // Beams start one Jump apart after the impact. Beam 0 starts at 0.55 + 0.18 = 0.73
                // and beam 1 at 0.91, and each lasts 0.25 seconds, so they overlap briefly.
                var jumpAt = hit + (i + 1) * Jump;
                var arc = CardArtAnimation.Phase(t, jumpAt, 0.25f);
                if (arc > 0f && arc < 1f)
                {
                    var from = Enemies[i];
                    var to = Enemies[i + 1];
                    var mid = (from + to) / 2f + new Vector2(0f, Mathf.Sin(t * 90f) * 0.02f);
                    var d = to - from;
                    // Length and angle both use the x difference scaled by Aspect, so the beam's
                    // rotation matches the line its length was measured along.
                    var length = new Vector2(d.x * Aspect, d.y).magnitude;
                    var angle = Mathf.Atan2(d.y, d.x * Aspect) * Mathf.Rad2Deg;
                    // The beam thins from 0.065 to 0.015 and fades out as arc goes from 0 to 1.
                    PlaceBox(_bolts[i], mid, new Vector2(length, 0.05f * (1f - arc) + 0.015f),
                        angle, 1f - arc);
                    // The enemy struck by beam i is at its far end, which is why the index is i +
                    // 1.
                    glow[i + 1] = 1f - arc;
                }
                else CardArtAnimation.Hide(_bolts[i]);
            }

            // The player tilts back 6 degrees only in the 0.1 seconds right after firing.
            Place(_player, Me, 0.22f, t > ShootAt && t < 0.3f ? -6f : 0f, 1f, 1f, 1f);
            for (var i = 0; i < Enemies.Length; i++)
            {
                // At glow 1 an enemy is tinted 70% of the way to white and shakes by up to 0.006.
                // At glow 0 it is plain and still.
                CardArtAnimation.Tint(_enemies[i],
                    Color.Lerp(CardArtAnimation.EnemyColor, Color.white, 0.7f * glow[i]));
                Place(_enemies[i], Enemies[i] + new Vector2(Mathf.Sin(t * 80f) * 0.006f * glow[i], 0f),
                    0.2f, 0f, 1f, 1f, 1f);
            }
        }
    }
}
