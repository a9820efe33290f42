using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    // Two players: the shooter on the left ground, an enemy walking in from the
    // distance. Everything here is in a normalized unit square.
    public class LandminesArt : CardArtAnimation
    {
        private static readonly Vector2 Shooter = new Vector2(0.15f, 0.42f);
        private static readonly Vector2 Mine = new Vector2(0.55f, 0.2f);
        private const float GroundY = 0.17f;
        private const float PlayerSize = 0.2f;

        private const float ShotAt = 0.2f;
        private const float Flight = 0.30f;
        private const float WalkFrom = 0.8f;
        private const float BoomAt = 1.9f;

        private Image _ground;
        private Image _shooter;
        private Image _enemy;
        private Image _bullet;
        private Image _mine;
        private Image _boom;

        protected override float Loop => 2.8f;

        protected override void Build()
        {
            _ground = Piece("ground");
            _shooter = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            _bullet = Piece("bullet", Color.white);
            _mine = Piece("landmine");
            _boom = Piece("boom");
        }

        protected override void Animate(float t)
        {
            PlaceBox(_ground, new Vector2(0.5f, 0.09f), new Vector2(Aspect * 1.1f, 0.16f));

            Place(_shooter, Shooter, PlayerSize);

            // The bullet lives for one flight each loop and otherwise hides, so
            // the cycle starts from nothing rather than from a parked bullet.
            var flight = Phase(t, ShotAt, Flight);
            // The bullet is visible only from 0.2 to 0.5 s.
            if (t < ShotAt || flight >= 1f)
            {
                Hide(_bullet);
            }
            else
            {
                var from = Shooter + new Vector2(0.05f, -0.03f);
                // The x distance is scaled by Aspect before Atan2, so on a non-square card the
                // bullet points along the path as drawn.
                var angle = Mathf.Atan2(Mine.y - from.y, (Mine.x - from.x) * Aspect) * Mathf.Rad2Deg;
                Place(_bullet, Vector2.Lerp(from, Mine, flight), 0.05f, angle, 1f, 2f);
            }

            // The mine: arms with a little overshoot, then pulses red while it waits.
            if (t >= 0.5f && t < BoomAt)
            {
                var arm = Spring(Phase(t, 0.5f, 0.25f));
                // PingPong(t * 4, 1) runs one red pulse up and back every 0.5 s.
                var pulse = Mathf.PingPong(t * 4f, 1f);
                Tint(_mine, Color.Lerp(Color.white, new Color(1f, 0.7f, 0.7f), pulse));
                Place(_mine, Mine + new Vector2(0f, 0.02f), 0.07f * arm);
            }
            else Hide(_mine);

            // The enemy strolls in along its row and is taken out where it stands.
            var walk = Phase(t, WalkFrom, BoomAt - WalkFrom);
            // The walk runs from x 1.05, just off the right edge, to the mine's x over 0.8 to 1.9
            // s, so the enemy arrives exactly at BoomAt.
            var at = new Vector2(Mathf.Lerp(1.05f, Mine.x, walk), 0.28f);
            if (t < BoomAt)
            {
                Place(_enemy, at, PlayerSize, Mathf.Sin(t * 14f) * 6f);
            }
            else
            {
                var pf = t - BoomAt;
                // The rise 0.5pf - 0.6pf² peaks near pf 0.42 and is back at start height near pf
                // 0.83. The fade over 2.3 to 2.7 s ends before the 2.8 s loop wraps.
                Place(_enemy, at + new Vector2(0.1f * pf, 0.5f * pf - 0.6f * pf * pf),
                    PlayerSize, pf * 400f, 1f - Phase(t, 2.3f, 0.4f));
            }

            // One expanding, fading flash, then hide.
            var pop = Phase(t, BoomAt, 0.35f);
            if (t >= BoomAt && pop < 1f)
            {
                // Sqrt makes the flash grow fastest at the start. The whole flash lasts 0.35 s.
                Place(_boom, Mine + new Vector2(0f, 0.06f), Mathf.Lerp(0.15f, 0.45f, Mathf.Sqrt(pop)),
                    0f, 1f - pop * pop);
                // The shake lasts only the first 15% of the flash, about 0.05 s.
                if (pop < 0.15f) Shake(0.015f);
            }
            else Hide(_boom);
        }
    }
}
