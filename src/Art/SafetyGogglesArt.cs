/*
 * Animates the Safety Goggles card over a 2.4-second loop. A bullet leaves the player's eye at 0.2
 * s, reaches the wall at 0.55 s and flies back into the player's belly by 0.9 s. On that impact
 * the whole goggled figure jolts left for 0.25 s with a spark and a fading blue flash. From 1.6 s
 * to 2.0 s a glint crosses the goggles. The strap and lenses are placed from one shifted mask
 * point each frame, so they move with the body.
 */
using LanroRex.Cards;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Safety Goggles: your own shot bounces off the wall and back into you, and the
    /// goggles shine afterwards.
    /// </summary>
    public class SafetyGogglesArt : CardArtAnimation
    {
        /// <summary>
        /// Body centre; the strap, lens, eye and belly points are all offsets from it.
        /// </summary>
        private static readonly Vector2 Me = new Vector2(0.3f, 0.38f);

        private static readonly Vector2 Wall = new Vector2(0.86f, 0.5f);

        private const float Size = 0.3f;

        /// <summary>
        /// Shot is the launch time, and Out and Back are the two flight durations; together they
        /// sum to 0.9, the impact time below.
        /// </summary>
        private const float Shot = 0.2f;

        private const float Out = 0.35f;

        private const float Back = 0.35f;

        private Image _wall;

        private Image _me;

        private Image _strap;

        private Image _lensL;

        private Image _lensR;

        private Image _bullet;

        private Image _spark;

        private Image _flash;

        private Image _glint;

        protected override float Loop => Shot + Out + Back + 1.5f;


        protected override void Build()
        {
            _wall = Piece("square", new Color(0.55f, 0.58f, 0.66f));
            _flash = Piece("orb", new Color(0.4f, 0.75f, 1f));
            _me = Piece("player", PlayerColor);
            _strap = Piece("square", new Color(0.15f, 0.15f, 0.2f));
            _lensL = Piece("disc", new Color(0.55f, 0.85f, 1f));
            _lensR = Piece("disc", new Color(0.55f, 0.85f, 1f));
            _bullet = Piece("bullet", new Color(1f, 0.9f, 0.4f));
            _spark = Piece("spark", new Color(1f, 0.9f, 0.5f));
            _glint = Piece("twinkle", Color.white);
        }


        protected override void Animate(float t)
        {
            PlaceBox(_wall, Wall, new Vector2(0.06f, 0.75f), 0f);

            // Equals Shot + Out + Back, the moment the returning bullet reaches the belly.
            float impact = 0.9f;
            float hit = Phase(t, impact, 0.25f);

            // the jolt runs through the whole mask so the lenses don't drift against the strap
            Vector2 mask = Shift(Me, new Vector2(-0.03f * Mathf.Sin(hit * Mathf.PI), 0f));

            Place(_me, mask, Size);

            // Goggle centre, 0.02 right of and 0.05 above the body centre.
            Vector2 front = Shift(mask, new Vector2(0.02f, 0.05f));
            PlaceBox(_strap, front, new Vector2(Size, 0.03f), 0f);
            Place(_lensL, Shift(front, new Vector2(-0.045f, 0f)), 0.075f);
            Place(_lensR, Shift(front, new Vector2(0.06f, 0f)), 0.075f);

            Vector2 eye = Shift(mask, new Vector2(0.14f, -0.02f));
            Vector2 wall = Shift(Wall, new Vector2(-0.05f, 0.05f));
            Vector2 belly = Shift(mask, new Vector2(0.09f, 0.04f));

            // Outbound progress; solid covers the return leg, which starts as this one ends.
            float shoot = Phase(t, Shot, Out);
            float solid = Phase(t, Shot + Out, Back);
            if (shoot > 0f && shoot < 1f)
            {
                // The outbound bullet is angled slightly upward at 8 degrees; the return uses 176,
                // nearly reversed.
                Place(_bullet, Vector2.Lerp(eye, wall, shoot), 0.05f, 8f, 1f, 1f);
            }
            else if (solid > 0f && solid < 1f)
            {
                Place(_bullet, Vector2.Lerp(wall, belly, solid), 0.05f, 176f, 1f, 1f);
            }
            else
            {
                Hide(_bullet);
            }

            if (hit > 0f && hit < 1f)
            {
                // The spark shrinks to nothing over the 0.25 s hit and spins at 500 degrees per
                // second.
                Place(_spark, belly, 0.12f * (1f - hit), t * 500f);
                // The flash covers the figure with opacity falling from 0.6.
                Place(_flash, mask, 0.45f, 0f, 0.6f * (1f - hit));
            }
            else
            {
                Hide(_spark);
                Hide(_flash);
            }

            // Starts 0.7 s after impact, at 1.6 s, and lasts 0.4 s.
            float sheen = Phase(t, impact + 0.7f, 0.4f);
            if (sheen > 0f && sheen < 1f)
            {
                // The glint sits over the right lens, and its size rises and falls along half a
                // sine.
                Place(_glint, Shift(front, new Vector2(0.075f, 0.025f)), 0.09f * Mathf.Sin(sheen * Mathf.PI), sheen * 90f, 1f);
            }
            else
            {
                Hide(_glint);
            }
        }
    }
}
