using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Hustler: a card slides in above you and you bob in a purple glow while it hangs there; then it
    /// fades, and you shrink a little and turn grey.
    /// </summary>
    public class HustlerArt : CardArtAnimation
    {
        private static readonly Vector2 CardRest = new Vector2(0.5f, 0.62f);
        private static readonly Vector2 Hero = new Vector2(0.5f, 0.25f);
        // a purple glow and card
        private static readonly Color Purple = new Color(0.78f, 0.49f, 1f);
        /// <summary>
        /// Slide 0.2–0.7 s, hold until 2.1 s, fade 2.1–2.5 s, within a 3.5 s loop.
        /// </summary>
        private const float SlideIn = 0.5f, Hold = 1.4f, Fade = 0.4f;

        private Image _glow, _hero, _card, _sparkle;
        protected override float Loop => 3.5f;

        protected override void Build()
        {
            _glow = Piece("orb", Purple);
            _hero = Piece("player", PlayerColor);
            _card = Piece("card", Purple);
            _sparkle = Piece("twinkle", new Color(0.95f, 0.85f, 1f));
        }

        protected override void Animate(float t)
        {
            float slide = EaseInOut(Phase(t, 0.2f, SlideIn));
            float gone = Phase(t, 0.2f + SlideIn + Hold, Fade);

            // Only true once the card has fully arrived and before it has fully faded.
            bool stealing = slide >= 1f && gone < 1f;

            if (gone < 1f && slide > 0f)
            {
                // The card enters from off the left edge, spinning from -200° to rest. It bobs
                // only while stealing.
                Vector2 c = Vector2.Lerp(new Vector2(-0.1f, 0.75f), CardRest, slide)
                    + new Vector2(0f, stealing ? 0.015f * Mathf.Sin(t * 5f) : 0f);
                Place(_card, c, 0.3f, Mathf.Lerp(-200f, 0f, slide), 1f - gone);
            }
            else Hide(_card);

            // The glow is scaled and faded to zero rather than hidden when not stealing.
            float aura = stealing ? 1f - gone : 0f;
            Place(_glow, Hero, 0.5f * aura, 0f, 0.4f * aura);

            // bob while the card is held, then shrink and grey out
            float haunt = aura * Mathf.Abs(Mathf.Sin(t * 6f)) * 0.04f;
            // The shrink and greying run 2.1–2.8 s and hold until the loop restarts.
            float after = Phase(t, 0.2f + SlideIn + Hold, 0.7f);
            float size = Mathf.Lerp(0.26f, 0.23f, after);
            Place(_hero, Shift(Hero, new Vector2(0f, haunt)), size);

            // The grey is a 45% mix toward grey, not full grey.
            _hero.color = Color.Lerp(PlayerColor, Color.Lerp(PlayerColor, Color.grey, 0.45f), after);

            if (aura > 0f)
                Place(_sparkle, Shift(Hero, new Vector2(0.12f, 0.12f)), 0.07f, t * 180f, aura * (0.5f + 0.5f * Mathf.Sin(t * 8f)));
            else Hide(_sparkle);
        }
    }
}
