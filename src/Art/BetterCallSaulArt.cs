using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// BETTER CALL SAUL: a still poster, placed once and held.
    /// </summary>
    public class BetterCallSaulArt : CardArtAnimation
    {
        /// <summary>
        /// Loop length has no visible effect, because every frame places the poster identically.
        /// </summary>
        protected override float Loop => 1f;

        private Image _poster;

        protected override void Build()
        {
            _poster = Piece("saul_poster");
        }

        protected override void Animate(float t)
        {
            Place(_poster, new Vector2(0.5f, 0.48f), 0.85f);
        }
    }
}
