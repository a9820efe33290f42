using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// The curse cards: a skull forms high above a glyph at the card's middle, dives onto it and
    /// cracks it. The glyph withers, and wisps rise from it to the hovering skull.
    /// </summary>
    public abstract class CurseArt : CurseBrandArt
    {
        private const int Wisps = 5;
        private const float FadeAt = 2.85f;

        /// <summary>When the skull forms; also how long the glyph takes to wither.</summary>
        private const float Form = 0.6f;

        private const float Dive = 1.15f;              // when the skull starts its dive
        private const float Hit = 1.35f;               // when it strikes the card - the curse's beat
        private const float SkullSize = 0.3f;

        private static readonly Color Withered = new Color(0.42f, 0.36f, 0.48f);
        private static readonly Color Wisp = new Color(0.85f, 0.5f, 1f);
        private static readonly Color CrackColor = new Color(0.25f, 0.05f, 0.35f);

        private static readonly Vector2 IconAt = new Vector2(0.5f, 0.42f);
        private static readonly Vector2 SkullHigh = new Vector2(0.5f, 0.84f);
        private static readonly Vector2 SkullHover = new Vector2(0.5f, 0.8f);

        private Image _icon;
        private Image _crack;
        private Image _skull;
        private Image _eyes;
        private Image[] _wisps;

        /// <summary>The sprite of the glyph at the card's middle.</summary>
        protected abstract string Icon { get; }

        protected override float Loop => 3.2f;
        /// <summary>
        /// The stage's flash, burst and shake land on the skull's impact at 1.35 s.
        /// </summary>
        protected override float Strike => Hit;
        protected virtual Color IconColor => Color.white;
        protected virtual float IconSize => 0.34f;
        protected virtual float IconAngle => 0f;

        protected override void BuildScene()
        {
            _icon = Piece(Icon, IconColor);
            _crack = Piece("crack", CrackColor);

            _wisps = new Image[Wisps];
            for (int i = 0; i < Wisps; i++)
                _wisps[i] = Piece("orb", Wisp);

            _skull = Piece("skull", CursePurple);
            _eyes = Piece("skull_eyes");
        }

        protected override void AnimateScene(float t)
        {
            // Everything in the scene fades over the last 0.35 s, from 2.85 to 3.2.
            float fade = 1f - Phase(t, FadeAt, Loop - FadeAt);
            float beat = t - Hit;

            // How far the glyph has withered since the strike.
            float withered = Phase(t, Hit, Form);
            float holding = t < Hit ? Mathf.Sin(t * 3f) * 0.015f : 0f;

            // It squashes and wobbles when struck.
            float stamp = beat >= 0f ? 1f - 0.18f * Mathf.Exp(-8f * beat) * Mathf.Cos(18f * beat) : 1f;

            Vector2 spot = IconAt + new Vector2(0f, holding - 0.04f * withered);
            Tint(_icon, Color.Lerp(IconColor, Withered, withered));
            Place(_icon, spot, IconSize * (1f - 0.12f * withered), IconAngle, fade, 2f - stamp, stamp);

            if (beat >= 0f)
            {
                float split = EaseOut(Phase(t, Hit, 0.12f));
                PlaceBox(_crack, spot, new Vector2(IconSize * 0.95f * split, IconSize * 0.3f), IconAngle - 12f, 0.9f * fade);
            }
            else
                Hide(_crack);

            // The skull forms high above the card, dives onto the glyph, then hovers above it.
            float scale = SkullSize;
            float alpha = fade;

            // No skull before it forms.
            if (t < Form)
            {
                Hide(_skull);
                Hide(_eyes);
                HideWisps();
                return;
            }

            Vector2 pos;

            if (t < Dive)
            {
                float lift = Phase(t, Form, Dive - Form);
                pos = SkullHigh + new Vector2(0f, 0.01f * Mathf.Sin(t * 6f));
                scale *= Mathf.Lerp(0.6f, 1f, EaseOut(lift));
                alpha *= lift;
            }
            else if (t < Hit)
            {
                float diving = Phase(t, Dive, Hit - Dive);
                // Squaring makes the dive speed up. It stops 0.55 of the glyph's size above the
                // glyph's centre.
                pos = Vector2.Lerp(SkullHigh, IconAt + new Vector2(0f, IconSize * 0.55f), diving * diving);
            }
            else
            {
                float settle = EaseOut(Phase(t, Hit, 0.35f));
                // Over 0.35 s the skull eases up to SkullHover, then bobs gently.
                pos = Vector2.Lerp(IconAt + new Vector2(0f, IconSize * 0.55f), SkullHover, settle) + new Vector2(0f, 0.012f * Mathf.Sin((t - Hit) * 5f));
            }

            Place(_skull, pos, scale, 0f, alpha);

            // Its eyes flicker in soon after it forms, and burn once it strikes.
            float eyes = Phase(t, 0.8f, 0.3f) * (0.7f + 0.3f * Mathf.Sin(t * 14f));
            if (beat >= 0f)
                eyes = Mathf.Max(eyes, 0.8f + 0.2f * Mathf.Sin(t * 20f));
            Place(_eyes, pos, scale, 0f, alpha * eyes);

            // Wisps rise from the glyph to the skull, one after another.
            for (int i = 0; i < Wisps; i++)
            {
                // Wisp i rises from 1.55 + 0.22*i for 0.65 s. The last ends at 3.08, before the
                // 3.2 s loop wraps.
                float rise = Phase(t, 1.55f + i * 0.22f, 0.65f);

                if (rise <= 0f || rise >= 1f)
                    Hide(_wisps[i]);
                else
                {
                    // Wisps head for the skull's current position, and the sideways wiggle is
                    // divided by Aspect.
                    Vector2 wispAt = Vector2.Lerp(spot, pos, EaseInOut(rise)) + new Vector2(0.04f * Mathf.Sin(rise * 9f + i) / Aspect, 0f);
                    Place(_wisps[i], wispAt, 0.06f * (1f - 0.6f * rise), 0f, Mathf.Sin(rise * Mathf.PI) * 0.9f * fade);
                }
            }
        }

        private void HideWisps()
        {
            foreach (Image wisp in _wisps)
                Hide(wisp);
        }
    }
}
