using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// A mug of coffee drops in beside the player and empties; then he dashes
    /// back and forth across the arena, jittering and trailed by ghosts, before
    /// easing back to the middle.
    /// </summary>
    public class TooMuchCoffeeArt : CardArtAnimation
    {
        private const int Ghosts = 4;
        private const int Steam = 3;
        private const float Ground = 0.12f;
        private const float Size = 0.20f;
        private const float Drink = 0.60f;
        private const float Zip = 2.2f;
        private const float Dash = 0.35f;
        private static readonly Color Coffee = new Color(0.45f, 0.28f, 0.15f);
        private Image _ground;
        private Image _cup;
        private Image _player;
        private readonly Image[] _ghosts = new Image[Ghosts];
        private readonly Image[] _steam = new Image[Steam];

        /// <summary>
        /// 2.8 s in total: the drinking part, then the dashing part.
        /// </summary>
        protected override float Loop => Drink + Zip;

        protected override void Build()
        {
            _ground = Piece("ground");
            for (int i = 0; i < Steam; i++)
            {
                _steam[i] = Piece("smoke", new Color(0.9f, 0.9f, 0.9f));
            }

            _cup = Piece("cylinder", Coffee);
            for (int i = 0; i < Ghosts; i++)
            {
                _ghosts[i] = Piece("player", PlayerColor);
            }

            _player = Piece("player", PlayerColor);
        }

        protected override void Animate(float t)
        {
            PlaceBox(_ground, new Vector2(0.5f, Ground / 2f), new Vector2(Aspect * 1.1f, Ground), 0f, 1f);
            var y = Ground + (Size / 2f);

            // Ghosts are hidden here because they are only placed during the dashing part.
            if (t < Drink)
            {
                // Mug sets down beside him, he drinks, steam pops off it.
                float settle = Spring(Phase(t, 0f, 0.25f));
                float fade = Phase(t, 0.3f, 0.25f);
                Vector2 cup = new Vector2(0.62f, Mathf.Lerp(1.10f, 0.17f, settle));
                Place(_cup, cup, 0.10f * (1f - fade), 0f, 1f - fade, 1f, 1f);
                for (int i = 0; i < Steam; i++)
                {
                    // Each puff rises and fades on a 0.5 s cycle, offset per puff so the puffs
                    // don't move together.
                    float p = ((t * 2f) + Hash(i)) % 1f;
                    Place(_steam[i], cup + new Vector2((i - 1) * 0.02f, 0.06f + (0.10f * p)), 0.04f + (0.04f * p), 0f, 0.5f * Mathf.Sin(p * Mathf.PI) * (1f - fade), 1f, 1f);
                }

                Place(_player, new Vector2(0.5f, y), Size, 0f, 1f, 1f, 1f);
                for (int i = 0; i < Ghosts; i++)
                {
                    Hide(_ghosts[i]);
                }

                return;
            }

            Hide(_cup);
            for (int i = 0; i < Steam; i++)
            {
                Hide(_steam[i]);
            }

            // Then he dashes side to side, shaking, and eases back to the middle at the end.
            float r = t - Drink;
            // Over the last 0.4 s of dashing, zig blends him back to 0.5 and fades out the jitter
            // and ghosts.
            float zig = Phase(r, Zip - 0.4f, 0.4f);
            float x = Mathf.Lerp(Path(r), 0.5f, EaseInOut(zig));
            float jitter = (1f - zig) * 0.006f;
            // Random.Range draws new jitter every frame, so this position does not repeat from t
            // alone.
            Place(_player, new Vector2(x + Random.Range(-jitter, jitter), y + Random.Range(-jitter, jitter)), Size, 0f, 1f, 1f, 1f);
            for (int i = 0; i < Ghosts; i++)
            {
                float lag = (i + 1) * 0.04f;
                // Max holds each ghost at the start until r passes its lag, which grows in 0.04 s
                // steps.
                float gx = Mathf.Lerp(Path(Mathf.Max(0f, r - lag)), 0.5f, EaseInOut(zig));
                // Ghost strength steps down 0.28, 0.21, 0.14, 0.07 before the end blend.
                Place(_ghosts[i], new Vector2(gx, y), Size, 0f, 0.35f * (1f - ((i + 1f) / (Ghosts + 1f))) * (1f - zig), 1f, 1f);
            }
        }

        /// <summary>Where he sits at seconds r into the dashing: a half dash right, then full dashes back and forth.</summary>
        private static float Path(float r)
        {
            if (r < Dash / 2f)
            {
                // The first half dash goes from 0.5 to 0.85 in 0.175 s.
                return Mathf.Lerp(0.5f, 0.85f, EaseInOut(r / (Dash / 2f)));
            }

            float segment = (r - (Dash / 2f)) / Dash;
            int which = Mathf.FloorToInt(segment);
            float k = EaseInOut(segment - which);
            // Even segments run from 0.85 to 0.15 and odd ones run back. For example, r = 0.6 is
            // in segment 1, 21% through before easing, heading right.
            float from = which % 2 == 0 ? 0.85f : 0.15f;
            float to = which % 2 == 0 ? 0.15f : 0.85f;
            return Mathf.Lerp(from, to, k);
        }
    }
}
