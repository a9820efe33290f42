/*
 * Draws a looping scene in which three bullets fly in from the right at staggered times, touch a
 * point beside the player and bounce off up and to the right. Build creates the pieces once.
 * Animate recomputes every position from t alone, so nothing carries over between frames. Each
 * landed bullet raises a hit count that makes the bubble larger and more opaque, and the newest
 * hit drives a short shield flash; the bubble fades out just before the loop ends.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Three bullets come in and bounce away. Each hit grows the bubble around the player
    /// and flashes a shield of their own.
    /// </summary>
    public class ImprovedShieldArt : CardArtAnimation
    {
        private Image _player;
        private Image _bubble;
        private Image _shield;
        private Image[] _bullets;
        private static readonly Vector2 Me = new Vector2(0.3f, 0.45f);
        /// <summary>
        /// Landing times of the bullets; the array length also sets how many bullet pieces Build
        /// makes.
        /// </summary>
        private static readonly float[] Hits = { 0.6f, 1.2f, 1.8f };
        private static readonly Color Pale = new Color(0.72f, 0.88f, 1f);
        /// <summary>
        /// Seconds a bullet spends flying in, so bullet i first appears at its landing time minus
        /// 0.45: 0.15, 0.75 and 1.35.
        /// </summary>
        private const float Incoming = 0.45f;

        protected override float Loop => 2.8f;

        protected override void Build()
        {
            _bubble = Piece("bubble", Pale);
            _player = Piece("player", PlayerColor);
            _shield = Piece("shield");
            _bullets = new Image[Hits.Length];
            for (var i = 0; i < Hits.Length; i++)
                _bullets[i] = Piece("bullet", new Color(1f, 0.4f, 0.3f));
        }

        protected override void Animate(float t)
        {
            Place(_player, Me, 0.32f, 0f);

            var bubbleAt = Shift(Me, new Vector2(0.17f, 0f));
            var held = 0;
            var shieldOn = 0f;
            for (var i = 0; i < Hits.Length; i++)
            {
                var land = Hits[i];
                // Spreads the contact points around the bubble edge: bullets 0, 1 and 2 land 0.06
                // below it, level with it and 0.06 above it.
                var snapAt = bubbleAt.y + (i - 1) * 0.06f;
                var snap = new Vector2(bubbleAt.x, snapAt);

                if (t < land - Incoming)
                {
                    Hide(_bullets[i]);
                }
                else if (t < land)
                {
                    var p = Phase(t, land - Incoming, Incoming);
                    Place(_bullets[i], Vector2.Lerp(new Vector2(1.15f, snapAt), snap, p), 0.07f, 180f);
                }
                else
                {
                    var after = Phase(t, land, 0.4f);
                    if (after < 1f)
                        Place(_bullets[i], Vector2.Lerp(snap, new Vector2(1.2f, snapAt + 0.3f), after), 0.07f, 20f, 1f - after);
                    else Hide(_bullets[i]);
                    // Counted whether or not the bullet is still visible, so the bubble keeps its
                    // growth after the bullet has gone.
                    held++;
                    // Max keeps the freshest flash among the bullets that have already landed.
                    shieldOn = Mathf.Max(shieldOn, 1f - Phase(t, land, 0.3f));
                }
            }

            // the shield is the player's own: it flashes on each hit and shrinks back
            if (shieldOn > 0f)
                Place(_shield, Me, 0.5f * (0.8f + 0.2f * shieldOn), 0f, shieldOn);
            else Hide(_shield);

            var fade = 1f - Phase(t, Loop - 0.4f, 0.35f);
            if (held > 0 && fade > 0f)
            {
                // With all three hits and no flash, the size is 0.42 + 0.21 = 0.63, plus a wobble
                // of 0.01.
                var size = 0.42f + 0.07f * held + 0.05f * shieldOn + 0.01f * Mathf.Sin(t * 4f);
                Place(_bubble, Me, size, 0f, (0.35f + 0.1f * held + 0.3f * shieldOn) * fade);
            }
            else Hide(_bubble);
        }
    }
}
