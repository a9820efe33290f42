/*
 * Shared animation for curse cards. An icon wobbles, a purple skull drops onto it and bounces, and
 * the icon dims, shrinks and sinks as it withers. Subclasses only choose the icon sprite name and
 * may change its colour, size and tilt; the timeline lives here. Withering begins at 1.15, as the
 * skull's 0.8 + 0.35 fall ends, and the whole scene fades from 2.6 to the end of the 3 loop.
 */
using UnityEngine;

namespace LanroRex.Art
{
    public abstract class CurseArt : CardArtAnimation
    {
        private const float Drop = 0.8f;
        private const float DropTime = 0.35f;
        private const float Fade = 2.6f;
        private static readonly Color Curse = new Color(0.7f, 0.3f, 1f);
        private static readonly Color Withered = new Color(0.45f, 0.4f, 0.5f);
        private static readonly Vector2 Center = new Vector2(0.5f, 0.4f);

        private UnityEngine.UI.Image _icon;
        private UnityEngine.UI.Image _skull;

        /// <summary>
        /// Every subclass must supply Icon; Build passes it to Piece together with IconColor.
        /// </summary>
        protected abstract string Icon { get; }
        protected override float Loop => 3f;
        protected virtual Color IconColor => Color.white;
        protected virtual float IconSize => 0.36f;
        protected virtual float IconAngle => 0f;

        protected override void Build()
        {
            _icon = Piece(Icon, IconColor);
            _skull = Piece("skull", Curse);
        }

        protected override void Animate(float t)
        {
            var fade = 1f - Phase(t, Fade, Loop - Fade);
            var wither = Phase(t, 1.15f, 0.5f);

            // The icon wobbles, then withers to a dim colour as the curse lands.
            var shake = t < Drop ? Mathf.Sin(t / Drop * Mathf.PI * 2f) * 0.02f : 0f;
            // shake is one full sine cycle of 0.02 over the first 0.8, then stays at 0.
            Tint(_icon, Color.Lerp(IconColor, Withered, wither));
            Place(_icon, Center + new Vector2(0f, shake - 0.05f * wither), IconSize * (1 - 0.2f * wither), IconAngle, fade);

            // The curse drops onto it and bounces once it hits.
            var p = Phase(t, Drop, DropTime);
            if (p > 0)
            {
                // The skull falls from 1.15 to 0.30 above the icon centre, and squaring p gives an
                // accelerating drop.
                var y = Mathf.Lerp(1.15f, Center.y + 0.30f, p * p);
                // Until the skull lands, bounce stays 1, so the scale factor Lerp(1.3, 1, bounce)
                // is 1; after landing, Spring drives it over 0.4.
                var bounce = p >= 1 ? Spring(Phase(t, 1.15f, 0.4f)) : 1f;
                Place(_skull, new Vector2(0.5f, y), 0.28f * Mathf.Lerp(1.3f, 1f, bounce), 0, fade);
            }
            else
            {
                Hide(_skull);
            }

            if (t > 1.15f && t < 1.25f) Shake(0.012f);
        }
    }

    /// <summary>
    /// Famine uses the candy icon with all the other defaults.
    /// </summary>
    public class CurseFamineArt : CurseArt
    {
        protected override string Icon => "candy";
    }

    public class CurseStoneArt : CurseArt
    {
        protected override string Icon => "rock";
        protected override float IconSize => 0.30f;
    }

    public class CurseWeaknessArt : CurseArt
    {
        protected override string Icon => "glove";
        protected override float IconSize => 0.30f;
    }

    public class CurseOblivionArt : CurseArt
    {
        protected override string Icon => "card";
        protected override Color IconColor => new Color(1f, 0.82f, 0.30f);
        protected override float IconSize => 0.42f;
        protected override float IconAngle => 8f;
    }
}
