/*
 * Three curse animations that build their pieces once and set each of them every frame from the
 * loop time. In Chains, the player zips out and back with fading trail copies, then two chains fly
 * in and a padlock drops, after which the player and the chains jitter. In Flesh, a heart beats
 * twice, a purple cross slams onto it, and the heart greys, shrinks, sinks and fades. In Rust, a
 * bullet crosses the frame, slowing, rusting and dropping, and sheds flakes along the path it
 * took.
 */
using UnityEngine;

namespace LanroRex.Art
{
    public class CurseOfChainsArt : CardArtAnimation
    {
        private const float PlayerSize = 0.24f;
        private const float ChainSize = 0.11f;
        /// <summary>
        /// SlamTime serves as both the dash's 0.22 horizontal reach and each chain's flight time.
        /// </summary>
        private const float Zip = 0.9f;
        private const float SlamTime = 0.22f;
        private const float LockAt = 1.45f;
        private const float Fade = 2.9f;
        // Chain angles, in degrees.
        private static readonly float[] ChainAngles = { 35f, -35f };
        private static readonly Vector2 Center = new Vector2(0.5f, 0.42f);

        private UnityEngine.UI.Image _player;
        private UnityEngine.UI.Image _lock;
        private UnityEngine.UI.Image[] _chains;
        private UnityEngine.UI.Image[] _trail;

        protected override float Loop => 3.3f;

        protected override void Build()
        {
            // The trail copies go under the real player.
            _trail = new UnityEngine.UI.Image[3];
            // The trail copies are created before the real player, which puts them underneath it.
            for (var i = 0; i < _trail.Length; i++) _trail[i] = Piece("player", PlayerColor);
            _player = Piece("player", PlayerColor);
            // Shackled twice, one chain either side.
            _chains = new UnityEngine.UI.Image[ChainAngles.Length];
            for (var i = 0; i < _chains.Length; i++) _chains[i] = Piece("chain");
            _lock = Piece("padlock");
        }

        protected override void Animate(float t)
        {
            // fade runs from 1 to 0 between 2.9 and the 3.3 loop end.
            var fade = 1f - Phase(t, Fade, Loop - Fade);

            // Zip out and back...
            float x;
            // The dash is one sine cycle over 0.9: out to +0.22, back through the centre to -0.22,
            // then home. After the lock, Max(0, sin) keeps only the positive halves, so he
            // twitches right and back.
            if (t < Zip)
                x = SlamTime * Mathf.Sin(t / Zip * Mathf.PI * 2f);
            // ...then jitter once he is shackled.
            else
                x = t > LockAt ? Mathf.Max(0f, Mathf.Sin((t - LockAt) * 9f)) * 0.035f : 0f;

            var pos = Shift(Center, new Vector2(x, 0f));

            // He squashes and stretches once locked.
            var squash = t > LockAt ? 1 + Mathf.Abs(Mathf.Sin((t - LockAt) * 9f)) * 0.08f : 1f;
            // squash scales one axis up by at most 8% and the other down by the same amount
            // through 2 - squash.
            Place(_player, pos, PlayerSize, 0, fade, squash, 2 - squash);

            // The trail copies follow the real animation with a short delay while he zips.
            for (var i = 0; i < _trail.Length; i++)
            {
                // Copy i replays the dash 0.05 × (i + 1) late at alpha 0.3, 0.22 and 0.14. It is
                // hidden until that delayed time reaches 0, and again once the dash ends.
                var earlier = t - 0.05f * (i + 1);
                var shown = t < Zip && earlier >= 0;
                if (!shown)
                {
                    Hide(_trail[i]);
                    continue;
                }
                var tx = SlamTime * Mathf.Sin(earlier / Zip * Mathf.PI * 2f);
                Place(_trail[i], Shift(Center, new Vector2(tx, 0f)), PlayerSize, 0, 0.3f - 0.08f * i);
            }

            // Each chain flies in and lands on him.
            for (var i = 0; i < _chains.Length; i++)
            {
                // The second chain starts 0.12 after the first; the last one lands at 0.9 + 0.12 +
                // 0.22 = 1.24, before the lock at 1.45.
                var start = Zip + 0.12f * i;
                var land = Phase(t, start, SlamTime);
                if (land <= 0)
                {
                    Hide(_chains[i]);
                    continue;
                }
                var a = ChainAngles[i];
                // side flips the first chain's direction, so the chains start 1.4 away, below-left
                // and below-right, and close in to the centre as EaseOut(land) reaches 1.
                var dir = new Vector2(Mathf.Cos(a * Mathf.Deg2Rad), Mathf.Sin(a * Mathf.Deg2Rad));
                var side = i == 0 ? -1f : 1f;
                // The chains shake with him once shackled.
                var jitter = t > LockAt ? Mathf.Max(0f, Mathf.Sin((t - LockAt) * 9f)) * 0.012f : 0f;
                var cp = Shift(Center, dir * side * 1.4f * (1 - EaseOut(land)) + new Vector2(jitter, 0f));
                Place(_chains[i], cp, ChainSize, a, fade);
                // A small shake for 0.08 as each chain lands.
                if (t > start + SlamTime && t < start + SlamTime + 0.08f) Shake(0.012f);
            }

            // The padlock drops in and bounces.
            var l = Phase(t, 1.25f, 0.2f);
            // The padlock falls over 0.2 from 0.6 above the centre to just below it and lands at
            // 1.45, LockAt, where its spring bounce and the strongest shake begin.
            if (l <= 0)
            {
                Hide(_lock);
            }
            else
            {
                var bounce = l >= 1 ? Spring(Phase(t, LockAt, 0.35f)) : 1f;
                var p = Shift(Center, new Vector2(0f, Mathf.Lerp(0.6f, -0.02f, l * l)));
                Place(_lock, p, 0.17f * Mathf.Lerp(1.3f, 1f, bounce), 0f, fade);
            }
            if (t > LockAt && t < LockAt + 0.08f) Shake(0.018f);
        }
    }

    public class CurseOfFleshArt : CardArtAnimation
    {
        private const float HeartSize = 0.42f;
        private const float Slam = 1.2f;
        private const float Wither = 0.6f;
        private static readonly Color Dead = new Color(0.45f, 0.4f, 0.45f);
        private static readonly Color Curse = new Color(0.7f, 0.3f, 1f);
        private static readonly Vector2 Center = new Vector2(0.5f, 0.5f);

        private UnityEngine.UI.Image _heart;
        private UnityEngine.UI.Image _cross;

        protected override float Loop => 3f;

        protected override void Build()
        {
            _heart = Piece("heart");
            _cross = Piece("cross", Curse);
        }

        protected override void Animate(float t)
        {
            // The heart beats twice before the curse hits.
            var beat = t < Slam ? Mathf.Max(0f, Mathf.Sin(t / Slam * 2f * Mathf.PI * 2f)) : 0f;
            // sin(t / Slam × 4π) makes two cycles over 1.2, and Max(0, …) keeps just the two
            // swells, each growing the heart by up to 12%. Greying starts 0.2 after the slam,
            // takes 0.6 and also shrinks the heart by up to 25%.
            var dead = Phase(t, Slam + 0.2f, Wither);
            var fade = Phase(t, 2f, 0.8f);
            Tint(_heart, Color.Lerp(Color.white, Dead, dead));
            // It sinks as it fades.
            var p = Center + new Vector2(0f, -0.15f * EaseInOut(fade));
            // The cross uses the same position p, so it sinks with the heart.
            Place(_heart, p, HeartSize * (1 + 0.12f * beat) * (1 - 0.25f * dead), 0, 1 - fade);
            // The cross shrinks from twice the heart's size to 0.9 of it over 0.15 while fading
            // in, which reads as a slam.
            var hit = Phase(t, Slam, 0.15f);
            if (hit > 0)
                Place(_cross, p, HeartSize * Mathf.Lerp(2f, 0.9f, hit), 0, hit * (1 - fade));
            else
                Hide(_cross);
            // The shake window from 1.35 to 1.45 comes right after the cross finishes landing at
            // 1.35.
            if (t > 1.35f && t < 1.45f) Shake(0.012f);
        }
    }

    public class CurseOfRustArt : CardArtAnimation
    {
        private const int Flakes = 6;
        /// <summary>
        /// Y is the height of the bullet's flight line; the flakes start just under it.
        /// </summary>
        private const float Y = 0.6f;
        private const float BulletSize = 0.14f;
        private const float Fly = 2f;
        private const float Drop = 0.5f;
        private static readonly Color Fresh = new Color(1f, 0.85f, 0.40f);
        private static readonly Color Rust = new Color(0.6f, 0.28f, 0.12f);

        private UnityEngine.UI.Image _bullet;
        private UnityEngine.UI.Image[] _flakes;

        protected override float Loop => 3f;

        protected override void Build()
        {
            _flakes = new UnityEngine.UI.Image[Flakes];
            for (var i = 0; i < Flakes; i++) _flakes[i] = Piece("rock", Rust);
            _bullet = Piece("bullet", Fresh);
        }

        protected override void Animate(float t)
        {
            var fly = Phase(t, 0f, Fly);
            // Easing twice makes the bullet fast at first and then crawl near x = 0.7 over the 2
            // second flight.
            var x = Mathf.Lerp(-0.1f, 0.7f, EaseOut(EaseOut(fly)));
            // It drops as it goes past...
            var drop = Phase(t, Fly, Drop);
            // After the flight, the bullet falls by 0.5 × drop², 0.5 in all over the next 0.5, and
            // tilts to -60 degrees.
            var y = Y - 0.5f * drop * drop;
            // ...and turns to rust as it flies.
            Tint(_bullet, Color.Lerp(Fresh, Rust, fly));
            // It starts stretched and shrinks back as it slows.
            var size = Mathf.Lerp(1.6f, 1f, fly);
            // size stretches the bullet along one axis only, from 1.6 down to 1, while the other
            // axis stays at 1.
            Place(_bullet, new Vector2(x, y), BulletSize, -60f * drop, 1 - Phase(t, 2.5f, 0.3f), size, 1);

            for (var i = 0; i < Flakes; i++)
            {
                // Flakes start every 0.22 from 0.5, the last at 1.6, and each lives for 1 unit of
                // time.
                var start = 0.5f + i * 0.22f;
                var p = t - start;
                if (p < 0 || p > 1)
                {
                    Hide(_flakes[i]);
                    continue;
                }
                // Phase(start, 0, Fly) replays the bullet's x at the flake's start time, so each
                // flake peels off where the bullet was then, nudged by a fixed per-index offset of
                // 0.04 × (Hash(i) - 0.5).
                var ox = Mathf.Lerp(-0.1f, 0.7f, EaseOut(EaseOut(Phase(start, 0f, Fly)))) + (Hash(i) - 0.5f) * 0.04f;
                // Flakes start at 0.56, just under the bullet, fall as p², spin and fade out over
                // their life.
                Place(_flakes[i], new Vector2(ox, 0.56f - Y * p * p), 0.04f, p * 300f, 1 - p);
            }
        }
    }
}
