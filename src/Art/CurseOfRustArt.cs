using JeusticeHazards.Art;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// <see cref="CurseOfRust"/>: a fresh bullet flies out, rusts as it goes, sheds flakes
    /// and drops away.
    /// </summary>
    public class CurseOfRustArt : CurseBrandArt
    {
        private static readonly Color Fresh = new Color(1f, 0.85f, 0.4f);
        private static readonly Color Rust = new Color(0.6f, 0.28f, 0.12f);
        private const float Y = 0.6f;
        private const float BulletSize = 0.14f;

        private Image _bullet;
        private Image[] _flakes;
        private const int Flakes = 6;

        protected override float Strike => Fly;

        protected override float Loop => 3f;

        protected override void BuildScene()
        {
            _flakes = new Image[Flakes];
            for (int i = 0; i < Flakes; i++) _flakes[i] = Piece("rock", Rust);
            _bullet = Piece("bullet", Fresh);
        }

        private const float Fly = 2f;
        private const float Drop = 0.5f;

        protected override void AnimateScene(float t)
        {
            // Phase 1 - the bullet flies out, fresh brass, rusting as it goes.
            float throwing = CardArtAnimation.Phase(t, 0f, Fly);
            // The double ease-out makes the bullet cover most of its path early and creep the
            // rest, from x -0.1 to 0.7 over 2s.
            float x = Mathf.Lerp(-0.1f, 0.7f, CardArtAnimation.EaseOut(CardArtAnimation.EaseOut(throwing)));

            // Phase 2 - it tips over and drops.
            float impact = CardArtAnimation.Phase(t, Fly, Drop);
            // Drops 0.5 between 2s and 2.5s, accelerating, and ends at y 0.1.
            float y = Y - 0.5f * impact * impact;

            // Freshly thrown it is clean; by the time it is falling it has rusted orange.
            CardArtAnimation.Tint(_bullet, Color.Lerp(Fresh, Rust, throwing));
            float plunge = Mathf.Lerp(1.6f, 1f, throwing);
            // Fades from 2.5s to 2.8s, leaving 0.2s empty before the 3s loop.
            Place(_bullet, new Vector2(x, y), BulletSize, -60f * impact,
                1f - CardArtAnimation.Phase(t, Fly + Drop, 0.3f), plunge, 1f);

            // Flakes of rust falling off the bullet along its path.
            for (int i = 0; i < Flakes; i++)
            {
                // Flakes break off every 0.22s, from 0.5s to 1.6s, and each lives for 1s.
                float start = 0.5f + 0.22f * i;
                float age = t - start;
                if (age < 0f || age > 1f) { CardArtAnimation.Hide(_flakes[i]); continue; }
                // This is the bullet's x at the flake's start time, so each flake sheds from where
                // the bullet was then. A small jitter keyed on the flake index is added.
                float spread = Mathf.Lerp(-0.1f, 0.7f, CardArtAnimation.EaseOut(CardArtAnimation.EaseOut(CardArtAnimation.Phase(start, 0f, Fly))))
                               + (CardArtAnimation.Hash(i) - 0.5f) * 0.04f;
                // Falls 0.6 over its one second of life while fading out.
                Place(_flakes[i], new Vector2(spread, Y - 0.04f - 0.6f * age * age), 0.04f, age * 300f, 1f - age);
            }
        }
    }
}
