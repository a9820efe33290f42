using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// A ring fills three times quickly while the magazine swaps and a pip goes
    /// dark each round; then it fills once slowly in grey.
    /// </summary>
    public class TacticalReloadArt : CardArtAnimation
    {
        private const int Fast = 3;
        private const float FastTime = 0.30f;
        private const float SlowTime = 1.00f;
        private const float Gap = 0.15f;
        private readonly Image[] _pips = new Image[Fast];

        private static readonly Vector2 Mag = new Vector2(0.50f, 0.45f);
        private static readonly Color Gold = new Color(1f, 0.82f, 0.30f);
        private Image _ringBack;
        private Image _ring;
        private Image _oldMag;
        private Image _newMag;
        private Image _count;

        protected override float Loop => 2.85f;

        protected override void Build()
        {
            _ringBack = Piece("ring", new Color(1f, 1f, 1f, 0.15f));
            _ring = Piece("ring", Gold);
            // A clock hand, not a donut: clockwise fill from the top.
            _ring.type = Image.Type.Filled;
            _ring.fillMethod = Image.FillMethod.Radial360;
            _ring.fillOrigin = (int)Image.Origin360.Top;
            _oldMag = Piece("magazine");
            _newMag = Piece("magazine");
            for (int i = 0; i < Fast; i++)
            {
                _pips[i] = Piece("disc", Gold);
            }
        }

        protected override void Animate(float t)
        {
            // Four windows: fast, fast, fast, then slow.
            int window = 0;
            float start = 0f;
            float len = FastTime;
            // Each window owns its length plus the Gap after it. The fast windows start at 0, 0.45
            // and 0.9 s, and the slow one starts at 1.35 s and catches all later time.
            for (int i = 0; i <= Fast; i++)
            {
                len = i < Fast ? FastTime : SlowTime;
                if (t < start + len + Gap || i == Fast)
                {
                    window = i;
                    break;
                }

                start += len + Gap;
            }

            // During a gap, and after the slow window, frac holds at 1, so the ring stays full.
            float frac = Mathf.Clamp01((t - start) / len);
            Place(_ringBack, Mag, 0.5f, 0f, 1f, 1f, 1f);
            Place(_ring, Mag, 0.5f, 0f, 1f, 1f, 1f);
            _ring.fillAmount = frac;
            Tint(_ring, window < Fast ? Gold : new Color(0.7f, 0.7f, 0.75f));

            // Old magazine drops out, then the new one slides in, every window.
            float drop = Mathf.Clamp01(frac * Fast);
            Place(_oldMag, Mag + new Vector2(0.02f * drop, -0.35f * drop * drop), 0.2f, 20f * drop, 1f - drop, 1f, 1f);
            // The new magazine waits until the fill passes 0.3, then eases fully in by the end of
            // the window.
            float settle = Mathf.Clamp01((frac - FastTime) / 0.7f);
            Place(_newMag, Mag + new Vector2(0f, -0.30f * (1f - EaseOut(settle))), 0.2f, 0f, settle, 1f, 1f);

            // Pips: one goes dark for each fast round spent.
            for (int i = 0; i < Fast; i++)
            {
                // Window 0 leaves all three pips lit, and the slow window leaves them all dark.
                bool lit = i >= window;
                Place(_pips[i], new Vector2(0.38f + (i * 0.12f), 0.16f), 0.06f, 0f, lit ? 1f : 0.2f, 1f, 1f);
            }
        }
    }
}
