using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Cannibalism. He walks to a grave and eats from it, and his health bar
    /// fills up, with shield added after it in white.
    /// </summary>
    public class CannibalismArt : CardArtAnimation
    {
        private static readonly Vector2 Start = new Vector2(0.15f, 0.36f);
        private static readonly Vector2 AtGrave = new Vector2(0.44f, 0.36f);
        private static readonly Vector2 Grave = new Vector2(0.64f, 0.38f);
        /// <summary>
        /// Sets the size of the crumb array.
        /// </summary>
        private const int Crumbs = 5;
        private const float Walk = 0.7f;
        private const float Eat = 2f;
        // The bar is the stat. Green is health and white is shield.
        private static readonly Color Green = new Color(0.4f, 0.95f, 0.45f);

        private Image _grave;
        private Image _player;
        private readonly Image[] _crumbs = new Image[Crumbs];
        private Image _jawTop;
        private Image _jawBottom;
        private Image _hpBack;
        private Image _hp;
        private Image _shield;

        protected override float Loop => 3.3f;

        protected override void Build()
        {
            _grave = Piece("grave");
            _player = Piece("player", CardArtAnimation.PlayerColor);
            for (var c = 0; c < Crumbs; c++)
                _crumbs[c] = Piece("disc", c % 2 == 0 ? new Color(0.75f, 0.12f, 0.15f) : new Color(0.95f, 0.9f, 0.85f));
            _jawTop = Piece("jaw_top");
            _jawBottom = Piece("jaw_bottom");
            _hpBack = Piece("square", new Color(0.15f, 0.15f, 0.18f));
            _hp = Piece("square", Green);
            _shield = Piece("square", Color.white);
        }

        protected override void Animate(float t)
        {
            Place(_grave, Grave, 0.34f, 0f, 1f, 1f, 1f);

            // He walks to it. The bobbing is only while he walks, which is why it
            // is added and not folded into the phase.
            var go = CardArtAnimation.EaseInOut(CardArtAnimation.Phase(t, 0f, Walk));
            // This uses the same 14 rad/s rate as the munching below.
            var bob = go < 1f ? Mathf.Abs(Mathf.Sin(t * 14f)) * 0.015f : 0f;
            var at = Vector2.Lerp(Start, AtGrave, go) + new Vector2(0f, bob);
            Place(_player, at, 0.2f, 0f, 1f, 1f, 1f);

            // His jaws pump while he eats, and only then.
            var eating = t >= Walk && t < Walk + Eat;
            var munch = Mathf.Abs(Mathf.Sin(t * 14f)) * 0.025f;
            var mouth = at + new Vector2(0f, 0.17f);
            if (eating)
            {
                Place(_jawTop, mouth + new Vector2(0f, munch), 0.08f, 0f, 1f, 1f, 1f);
                Place(_jawBottom, mouth - new Vector2(0f, munch), 0.08f, 0f, 1f, 1f, 1f);
            }
            else
            {
                CardArtAnimation.Hide(_jawTop);
                CardArtAnimation.Hide(_jawBottom);
            }

            // Crumbs rise from the grave into his mouth and are gone.
            for (var c = 0; c < Crumbs; c++)
            {
                if (!eating)
                {
                    CardArtAnimation.Hide(_crumbs[c]);
                    continue;
                }
                // Each crumb runs a 0.45 s trip, offset from the last by a fifth of a trip. Right
                // at t = 0.7, crumb 2 is already 40% of the way.
                var p = ((t - Walk) / 0.45f + c / (float)Crumbs) % 1f;
                var from = Grave + new Vector2((CardArtAnimation.Hash(c) - 0.5f) * 0.08f, 0.08f);
                // The sine adds an arc that peaks 0.08 above the straight line halfway up.
                var pos = Vector2.Lerp(from, mouth, p) + new Vector2(0f, Mathf.Sin(p * Mathf.PI) * 0.08f);
                // Fades to half alpha by the time it reaches the mouth.
                Place(_crumbs[c], pos, 0.025f, 0f, 1f - p * 0.5f, 1f, 1f);
            }

            // The bar fills during the first half of the meal, and the shield is
            // added in white during the second half.
            var eaten = CardArtAnimation.Phase(t, Walk, Eat);
            // Health goes from 0.3 to 1 in the first second of the meal.
            var got = Mathf.Lerp(0.3f, 1f, CardArtAnimation.EaseInOut(Mathf.Clamp01(eaten * 2f)));
            // Shield goes from 0 to 0.5 in the second second.
            var shield = 0.5f * Mathf.Clamp01(eaten * 2f - 1f);
            // Both are measured against the larger of a full bar and health plus shield.
            var whole = Mathf.Max(1f, got + shield);

            var barAt = at + new Vector2(0f, -0.20f);
            // Lengths are kept in unscaled units and divided by Aspect only where they are placed.
            // The same rule applies to left here.
            var left = barAt.x - 0.34f / 2f / Aspect;
            var greenLen = 0.34f * got / whole;
            var whiteLen = 0.34f * shield / whole;

            PlaceBox(_hpBack, barAt, new Vector2(0.34f / Aspect, 0.035f), 0f, 1f);
            PlaceBox(_hp, new Vector2(left + greenLen / 2f / Aspect, barAt.y),
                new Vector2(greenLen / Aspect, 0.035f), 0f, 1f);
            // Drawn only once the white part is longer than 0.001.
            PlaceBox(_shield, new Vector2(left + (greenLen + whiteLen / 2f) / Aspect, barAt.y),
                new Vector2(whiteLen / Aspect, 0.035f), 0f, whiteLen > 0.001f ? 1f : 0f);
        }
    }
}
