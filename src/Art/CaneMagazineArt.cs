using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Cane Magazine in motion. He walks up, raises the magazine, sprays it at
    /// the enemy and then waits out the reload.
    /// </summary>
    public class CaneMagazineArt : CardArtAnimation
    {
        /// <summary>
        /// Sets the size of the bullet array, so every bullet index below has its own image.
        /// </summary>
        private const int Bullets = 10;

        // Height of the ground strip.
        private const float Ground = 0.12f;

        // Walk time.
        private const float Walk = 1f;

        // Time between bullets.
        private const float Every = 0.09f;
        /// <summary>
        /// The bullets' flight time in seconds.
        /// </summary>
        private const float Travel = 0.22f;
        private const float Reload = 1.1f;
        private const float Spray = 1.2f;

        /// <summary>
        /// The bullets stop 0.07 short of this point, and the recoil below moves the enemy from it.
        /// </summary>
        private static readonly Vector2 Enemy = new Vector2(0.84f, 0.22f);
        private static readonly Vector2 Watch = new Vector2(0.30f, 0.78f);

        private Image _ground;
        private Image _player;
        private readonly Image[] _bullets = new Image[Bullets];
        private Image _mag;
        private Image _enemy;
        private Image _flash;
        private Image _watch;
        private Image _hand;

        protected override float Loop => 3.2f;

        protected override void Build()
        {
            _ground = Piece("ground");
            _enemy = Piece("player", CardArtAnimation.EnemyColor);
            _mag = Piece("magazine");
            _player = Piece("player", CardArtAnimation.PlayerColor);
            _flash = Piece("spark", new Color(1f, 0.85f, 0.4f));
            for (var b = 0; b < Bullets; b++)
                _bullets[b] = Piece("bullet", new Color(1f, 0.7f, 0.3f));
            _watch = Piece("stopwatch");
            _hand = Piece("square", new Color(0.85f, 0.15f, 0.15f));
        }

        protected override void Animate(float t)
        {
            PlaceBox(_ground, new Vector2(0.5f, Ground * 0.5f),
                new Vector2(Aspect * 1.1f, Ground), 0f, 1f);
            // Placed at rest every frame. The recoil below places him again, so on a frame with a
            // hit the later call wins.
            Place(_enemy, Enemy, 0.2f, 0f, 1f, 1f, 1f);

            // Walk in, then stand still while the gun runs.
            var walked = Mathf.Clamp01(t / Walk);
            // One step every 0.33 s. At t = 0.5 the step phase is 0.515, near the top of the bob.
            var step = t / 0.33f % 1f;

            // He bobs and rocks with each step, and stands still once he has arrived.
            var bob = walked < 1f ? 0.02f * Mathf.Abs(Mathf.Sin(step * Mathf.PI)) : 0f;
            // Tilts back by up to 8 degrees at mid-step. Like the bob, it is zero once walked
            // reaches 1.
            var tilt = walked < 1f ? -8f * Mathf.Sin(step * Mathf.PI) : 0f;

            // The magazine starts low at his side and ends raised in front of him.
            var gunFrom = new Vector2(0.11f, -0.06f);
            var gunTo = new Vector2(0.20f, 0.02f);
            // Moves from x 0.1 to x 0.3 over the first Walk seconds, then holds.
            var at = new Vector2(Mathf.Lerp(0.1f, 0.3f, walked), 0.22f + bob);
            Place(_player, at, 0.2f, tilt, 1f, 1f, 1f);

            // The magazine turns up once he stops walking, and back down as the
            // reload starts.
            var turning = CardArtAnimation.EaseInOut(CardArtAnimation.Phase(t, Walk, 0.2f))
                * (1f - CardArtAnimation.EaseInOut(CardArtAnimation.Phase(t, Loop - Reload, 0.25f)));
            // At rest the magazine is turned -8 degrees. Fully raised, it is turned -90.
            var angle = Mathf.Lerp(-8f, -90f, turning);

            // The magazine moves with him.
            Place(_mag, Shift(at, Vector2.Lerp(gunFrom, gunTo, turning)), 0.32f, angle, 1f, 0.35f, 1f);

            var muzzle = Shift(at, new Vector2(0.38f, 0.02f));

            var fired = false;
            var struck = false;

            for (var b = 0; b < Bullets; b++)
            {
                // Seconds since bullet b left. Bullets leave every 0.09 s from 1.2 s, so the last
                // one (b = 9) leaves at 2.01 s and lands at 2.23 s, after the reload phase has
                // begun at 3.2 - 1.1 = 2.1 s.
                var sinceShot = t - Spray - b * Every;
                var done = sinceShot / Travel;
                // The flash lasts 0.03 s after each shot, so it blinks once for each of the ten
                // bullets.
                fired = fired || (sinceShot >= 0f && sinceShot < 0.03f);
                // Counts as a hit for 30% of the flight time after landing, which is 0.066 s.
                struck = struck || (done >= 1f && done < 1.3f);

                // A bullet is only drawn between leaving the muzzle and landing.
                if (sinceShot < 0f || done >= 1f)
                {
                    CardArtAnimation.Hide(_bullets[b]);
                    continue;
                }

                var end = Enemy - new Vector2(0.07f, 0f);
                Place(_bullets[b], Vector2.Lerp(muzzle, end, done),
                    0.025f, 0f, 1f, 2f, 1f);
            }

            // A flash at the muzzle as each bullet leaves.
            if (fired)
                Place(_flash, muzzle, 0.06f, t * 900f, 1f, 1f, 1f);
            else CardArtAnimation.Hide(_flash);

            // The enemy recoils while bullets land.
            if (struck)
                Place(_enemy, Enemy + new Vector2(0.008f, 0f), 0.2f, -4f, 1f, 1f, 1f);

            // The stopwatch only exists while we are actually waiting.
            var waiting = CardArtAnimation.Phase(t, Loop - Reload, Reload);
            // The phase is zero until 2.1 s, so the watch and hand appear only for the last 1.1 s.
            if (waiting > 0f)
            {
                // One full turn of the hand over the reload.
                var spin = -360f * waiting;
                Place(_watch, Watch, 0.18f, 0f, 1f, 1f, 1f);
                var dir = CardArtAnimation.Rotate(Vector2.up, spin);
                var bar = Watch + new Vector2(0f, -0.015f);
                // The hand is 0.066 long and its centre sits 0.033 out along dir, so one end stays
                // on the bar. The x offset is divided by Aspect so the distance matches the y one
                // on screen.
                PlaceBox(_hand, bar + new Vector2(dir.x * 0.033f / Aspect, dir.y * 0.033f),
                    new Vector2(0.010f, 0.066f), spin, 1f);
            }
            else
            {
                CardArtAnimation.Hide(_watch);
                CardArtAnimation.Hide(_hand);
            }
        }
    }
}
