using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// The stage shared by the curse cards: a backdrop, a glowing, slowly turning sigil, rising
    /// embers, and a flash and shake at the strike. Each card draws its own scene over it.
    /// </summary>
    public abstract class CurseBrandArt : CardArtAnimation
    {
        private const int Embers = 10;
        private const float SigilSize = 0.86f;
        private const float SigilTurn = 12f;  // degrees per second, one way

        protected static readonly Color CursePurple = new Color(0.7f, 0.3f, 1f);
        private static readonly Color Ember = new Color(0.8f, 0.45f, 1f);
        private static readonly Color FlashColor = new Color(0.85f, 0.6f, 1f);

        private static readonly Vector2 SigilCenter = new Vector2(0.5f, 0.45f);

        private Image _backdrop;
        private Image _glow;
        private Image _sigil;
        private Image _flash;
        private Image[] _embers;

        /// <summary>When the strike happens. Outward bursts key off this; a card that has none reports a negative value.</summary>
        protected abstract float Strike { get; }

        /// <summary>Pieces the scene, after the circle and the embers and before the flash.</summary>
        protected abstract void BuildScene();

        /// <summary>Animates the scene; <c>t</c> is the time of the current loop.</summary>
        protected abstract void AnimateScene(float t);

        protected sealed override void Build()
        {
            // Drawn in the order the pieces are made, oldest at the bottom.
            _backdrop = Piece("curse_backdrop");
            _glow = Piece("orb", CursePurple);
            _sigil = Piece("sigil", CursePurple);

            _embers = new Image[Embers];
            for (int i = 0; i < Embers; i++)
                _embers[i] = Piece("orb", Ember);

            // Scene pieces go between the embers and the flash, so the flash always covers the
            // scene.
            BuildScene();

            _flash = Piece("orb", FlashColor);
        }

        protected sealed override void Animate(float t)
        {
            // The sigil and embers run on unscaled time, so they ignore Time.timeScale and do not
            // restart with the card's loop.
            float unscaled = Time.unscaledTime;
            // A negative Strike gives beat -1, which leaves burst at 0 and skips the flash and the
            // shake.
            float beat = Strike >= 0f ? t - Strike : -1f;
            // burst is 1 at the strike and about 0.22 half a second later.
            float burst = beat >= 0f ? Mathf.Exp(-3f * beat) : 0f;
            float breathe = 0.5f + 0.5f * Mathf.Sin(unscaled * 2.2f);

            // The backdrop, stretched a little past the card's frame.
            PlaceBox(_backdrop, new Vector2(0.5f, 0.5f), new Vector2(Aspect * 1.04f, 1.04f), 0f);
            Place(_glow, SigilCenter, SigilSize * (0.95f + 0.1f * burst), 0f, 0.12f + 0.06f * breathe + 0.45f * burst);
            Place(_sigil, SigilCenter, SigilSize * (1f + 0.06f * burst), -unscaled * SigilTurn, 0.3f + 0.1f * breathe + 0.6f * burst);

            for (int i = 0; i < Embers; i++)
            {
                // Different offsets into Hash give each ember separate values for period, starting
                // phase, x and size.
                float period = 3f + 2f * Hash(i);
                float life = Mathf.Repeat(unscaled / period + Hash(i + 50), 1f);

                Place(_embers[i],
                    new Vector2(0.08f + 0.84f * Hash(i + 100) + 0.02f * Mathf.Sin(unscaled * 1.7f + i), Mathf.Lerp(0.02f, 0.98f, life)),
                    (0.022f + 0.02f * Hash(i + 150)) * (1f + 0.5f * burst),
                    0f,
                    Mathf.Sin(life * Mathf.PI) * (0.55f + 0.4f * burst));
            }

            AnimateScene(t);

            if (beat >= 0f && beat < 0.4f)
                PlaceBox(_flash, new Vector2(0.5f, 0.5f), new Vector2(Aspect * 1.3f, 1.3f), 0f, 0.5f * Mathf.Exp(-9f * beat));
            else
                Hide(_flash);

            if (beat >= 0f && beat < 0.12f)
                Shake(0.016f);
        }
    }
}
