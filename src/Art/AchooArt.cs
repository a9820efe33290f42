/*
 * Plays a looping sneeze animation. Build creates every image once, and Animate then places, tints
 * or hides each one from the time t alone, keeping no state of its own between calls. Nearly every
 * motion is a Phase window keyed off SneezeAt, so the ring, the globs, the thrown enemy, the flung
 * props and the returning bullet all share one timeline. Build must run first, because Animate
 * reads the images it stores.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>You wind up and sneeze; a ring of air blasts the enemy, the props and an incoming bullet away.</summary>
    public class AchooArt : CardArtAnimation
    {
        protected override float Loop => 2.8f;

        private const int Streaks = 8;
        private const int Globs = 5;
        private const int Stars = 3;
        /// <summary>
        /// Timing in seconds: the wind-up starts at 0.1 s and lasts WindUp, the sneeze starts at
        /// SneezeAt and its blast lasts Blast, so the ring is gone by 1.3 s.
        /// </summary>
        private const float WindUp = 0.7f;
        private const float SneezeAt = 0.85f;
        private const float Blast = 0.45f;
        /// <summary>
        /// Floor is the height that landed globs are clamped to. WallX marks the wall the enemy is
        /// thrown against, and the splat is drawn just in front of it.
        /// </summary>
        private const float Floor = 0.2f;
        private const float WallX = 0.93f;

        private static readonly Color Spray = new Color(0.75f, 1f, 0.8f);
        private static readonly Color Snot = new Color(0.6f, 0.85f, 0.2f);
        private static readonly Color Gold = new Color(1f, 0.85f, 0.2f);
        private static readonly Vector2 Me = new Vector2(0.45f, 0.32f);
        private static readonly Vector2 EnemyStart = new Vector2(0.68f, 0.3f);
        private static readonly Vector2 CrateStart = new Vector2(0.27f, 0.26f);
        private static readonly Vector2 KegStart = new Vector2(0.17f, 0.27f);
        private static readonly Vector2 BulletStart = new Vector2(0.12f, 0.75f);

        private Image _ground, _wall, _ring, _player, _enemy, _bullet, _crate, _keg;
        private Image _drip, _splat;
        private Image[] _streaks, _globs, _stars;

        protected override void Build()
        {
            _ground = Piece("ground");
            _wall = Piece("square", new Color(0.35f, 0.3f, 0.3f));
            _ring = Piece("ring", Spray);
            _streaks = new Image[Streaks];
            for (int i = 0; i < Streaks; i++) _streaks[i] = Piece("square", Color.white);
            _crate = Piece("square", new Color(0.55f, 0.4f, 0.25f));
            _keg = Piece("keg");
            _enemy = Piece("player", EnemyColor);
            _bullet = Piece("bullet", EnemyColor);
            _player = Piece("player", PlayerColor);
            _drip = Piece("orb", Snot);
            _globs = new Image[Globs];
            for (int i = 0; i < Globs; i++) _globs[i] = Piece("orb", Snot);
            _stars = new Image[Stars];
            for (int i = 0; i < Stars; i++) _stars[i] = Piece("twinkle", Gold);
            _splat = Piece("boom", Snot);
        }

        protected override void Animate(float t)
        {
            PlaceBox(_ground, new Vector2(0.5f, 0.1f), new Vector2(Aspect * 1.1f, Floor), 0f, 1f);
            PlaceBox(_wall, new Vector2(WallX + 0.04f, 0.55f), new Vector2(0.08f, 0.9f), 0f, 1f);

            // me: leans back and swells, then sneezes forward
            float wind = Phase(t, 0.1f, WindUp);
            float sneeze = Phase(t, SneezeAt, Blast);
            bool busted = t >= SneezeAt;
            // Before the sneeze the body tilts back by up to 15 degrees and swells by up to 12
            // percent. From SneezeAt it snaps to -12 degrees and eases upright as the blast runs
            // out.
            float lean = busted ? -12f * (1f - sneeze) : 15f * EaseInOut(wind);
            float squash = busted ? 1f : 1f + 0.12f * EaseInOut(wind);
            Place(_player, Me, 0.24f * squash, lean, 1f, 1f, 1f);
            Vector2 snout = Shift(Me, new Vector2(0.11f, 0.03f));

            // the ring of air and its streaks
            if (sneeze > 0f && sneeze < 1f)
            {
                // The square root makes the ring grow fastest right after the sneeze, while its
                // alpha fades over the blast.
                Place(_ring, Me, Mathf.Lerp(0.2f, 1.9f, Mathf.Sqrt(sneeze)), 0f, 0.9f * (1f - sneeze), 1f, 1f);
                for (int i = 0; i < Streaks; i++)
                {
                    float ang = i * 360f / Streaks + 20f * Hash(i);
                    float d = Mathf.Clamp01(sneeze * 1.2f - 0.1f * Hash(i + 3));
                    Vector2 pos = Shift(Me, Rotate(new Vector2(Mathf.Lerp(0.12f, 0.75f, d), 0f), ang));
                    // Alpha follows sin(d·π), so each streak is invisible at both the start and
                    // the end of its run.
                    PlaceBox(_streaks[i], pos, new Vector2(Mathf.Lerp(0.04f, 0.16f, d), 0.012f), ang, 0.7f * Mathf.Sin(d * Mathf.PI));
                }
                Shake(0.025f * (1f - sneeze));
            }
            else { Hide(_ring); foreach (Image s in _streaks) Hide(s); }

            // globs fly out of the nose, fall and flatten on the ground
            float popped = Phase(t, SneezeAt, 0.6f);
            for (int i = 0; i < Globs; i++)
            {
                if (popped <= 0f || t > 2.15f) { Hide(_globs[i]); continue; }
                float dist = 0.35f + 0.25f * Hash(i + 11);
                float drop = 0.25f * (Hash(i + 17) - 0.3f);
                // This is a throw arc: the glob moves forward by dist, rises or sinks by its own
                // drop term, and falls by a 0.45·popped² gravity term. With drop 0 it ends 0.45
                // below the snout when popped reaches 1.
                Vector2 p = Shift(snout, new Vector2(dist * popped, drop * popped - 0.45f * popped * popped));
                bool landed = p.y <= Floor + 0.011f;
                // The clamp sits 0.01 above Floor and the landed test uses 0.011, so a clamped
                // glob always counts as landed and is drawn wider and flatter.
                p.y = Mathf.Max(p.y, Floor + 0.01f);
                float fade = 1f - Phase(t, 1.75f, 0.4f);
                Place(_globs[i], p, 0.045f, 0f, 0.95f * fade, landed ? 1.8f : 1.3f, landed ? 0.5f : 1f);
            }
            float dripping = Phase(t, SneezeAt + 0.1f, 0.8f);
            // The drip shows from the sneeze until 2.25 s, sinking and stretching taller as
            // dripping rises. Its fade ends at that same cut-off.
            if (busted && t < 2.25f)
                Place(_drip, Shift(snout, new Vector2(0f, -0.02f - 0.07f * dripping)), 0.035f, 0f, 0.9f * (1f - Phase(t, 1.85f, 0.4f)), 0.8f, 1f + 2.2f * dripping);
            else Hide(_drip);

            // the enemy is caught in the blast, thrown against the wall and slides down
            float hit = EaseOut(Phase(t, 0.88f, 0.3f));
            float slide = Phase(t, 1.18f, 1.4f);
            Vector2 hitAt = new Vector2(0.88f, EnemyStart.y + 0.12f);
            // Until the slide starts, the enemy flies from its start to hitAt with a small hop on
            // top. After that it stays pinned at hitAt until 2.05 s, then eases down to its
            // starting height by 2.45 s.
            Vector2 at = slide <= 0f ? Vector2.Lerp(EnemyStart, hitAt, hit) + new Vector2(0f, 0.08f * Mathf.Sin(hit * Mathf.PI))
                                     : Vector2.Lerp(hitAt, new Vector2(hitAt.x, EnemyStart.y), EaseInOut(Phase(t, 2.05f, 0.4f)));
            bool dazed = slide > 0f && slide < 1f;
            Tint(_enemy, Color.Lerp(EnemyColor, Color.white, hit > 0f && hit < 1f ? 0.6f : 0f));
            // The enemy tilts back by up to 40 degrees in flight, stands straight once the slide
            // begins, and is squeezed narrow for the first 0.168 s of the slide (0.12 × 1.4).
            Place(_enemy, at, 0.2f, slide > 0f ? 0f : -40f * hit, 1f, slide > 0f && slide < 0.12f ? 0.75f : 1f, 1f);

            // splat where it hits the wall
            float flat = Phase(t, 1.18f, 0.5f);
            if (flat > 0f && flat < 1f)
                Place(_splat, new Vector2(WallX - 0.01f, hitAt.y), 0.28f * Spring(flat), 0f, 0.9f * (1f - flat), 1f, 1f);
            else Hide(_splat);

            for (int i = 0; i < Stars; i++)
            {
                if (!dazed) { Hide(_stars[i]); continue; }
                float a = t * 6f + i * Mathf.PI * 2f / Stars;
                Place(_stars[i], Shift(at, new Vector2(Mathf.Cos(a) * 0.08f, 0.15f + Mathf.Sin(a) * 0.025f)), 0.06f, 0f, 1f, 1f, 1f);
            }

            // the crate and the keg behind you get flung away, then fade before the loop restarts
            float flung = EaseOut(Phase(t, 0.9f, WindUp));
            // The props fade over the last 0.25 s of the loop, so they are invisible when t wraps
            // and they jump back to their start spots.
            float gone = 1f - Phase(t, Loop - 0.25f, 0.25f);
            Place(_crate, Shift(CrateStart, new Vector2(-0.35f * flung, 0.2f * Mathf.Sin(flung * Mathf.PI))), 0.1f, 400f * flung, gone, 1f, 1f);
            Place(_keg, Shift(KegStart, new Vector2(-0.3f * flung, 0.28f * Mathf.Sin(flung * Mathf.PI))), 0.13f, -500f * flung, gone, 1f, 1f);

            // an incoming bullet closes in, then gets blown back the way it came
            Vector2 met = Shift(Me, new Vector2(-0.16f, 0.16f));
            Vector2 wire = !busted ? Vector2.Lerp(BulletStart, met, Phase(t, 0f, SneezeAt))
                                   : Vector2.Lerp(met, BulletStart + new Vector2(-0.1f, 0.08f), Phase(t, SneezeAt, 0.5f));
            // The angle flips by 180 degrees so the bullet faces back along its path. It is hidden
            // from 1.35 s, which is SneezeAt plus the 0.5 s blowback.
            Place(_bullet, wire, 0.06f, !busted ? -35f : 145f, t < 1.35f ? 1f : 0f, 1f, 1f);
        }
    }
}
