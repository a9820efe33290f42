/*
 * Animates a gold card that rises, is struck down by a diving skull, shrinks and spins away, and
 * is then replaced by a padlock snapping shut where it sank. BuildScene creates the pieces once,
 * and AnimateScene places every piece from the loop time t alone, so any t gives the same frame.
 * The timing constants define the sequence: the skull fades in from Form, the card is hit at Hit,
 * it fades out just before LockAt, and the whole scene fades from FadeAt until Loop ends.
 */
using JeusticeHazards.Art;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// <see cref="CurseOfHubris"/>: a card rises, a skull strikes it down, the card withers and
    /// spins away - and a padlock locks in place.
    /// </summary>
    public class CurseOfHubrisArt : CurseBrandArt
    {
        private const int Sparkles = 4;
        private static readonly Color Gold = new Color(1f, 0.82f, 0.3f);
        private static readonly Color Glow = new Color(1f, 0.85f, 0.4f);
        private static readonly Color Dead = new Color(0.45f, 0.4f, 0.5f);
        private static readonly Color Sparkle = new Color(1f, 0.95f, 0.7f);
        private static readonly Vector2 Low = new Vector2(0.5f, 0.3f);
        private static readonly Vector2 High = new Vector2(0.5f, 0.52f);
        private static readonly Vector2 Sink = new Vector2(0.5f, 0.45f);
        private static readonly Vector2 SkullFrom = new Vector2(0.5f, 0.95f);
        private const float CardSize = 0.42f;
        private const float SkullSize = 0.26f;
        private const float Rise = 0.9f;
        private const float Form = 0.7f;
        private const float Hit = 1.2f;
        private const float Fall = 0.6f;
        private const float LockAt = 1.95f;
        private const float FadeAt = 2.9f;

        private Image _glow, _card, _skull, _eyes, _lock;
        private Image[] _sparkles;

        protected override float Loop => 3.3f;

        /// <summary>The skull's hit lands - where the shake marks the strike.</summary>
        protected override float Strike => Hit;

        protected override void BuildScene()
        {
            _glow = Piece("orb", Glow);
            _card = Piece("card", Gold);
            _sparkles = new Image[Sparkles];
            for (int i = 0; i < Sparkles; i++) _sparkles[i] = Piece("twinkle", Sparkle);
            _skull = Piece("skull", CursePurple);
            _eyes = Piece("skull_eyes");
            _lock = Piece("padlock");
        }

        protected override void AnimateScene(float t)
        {
            // Overall scene opacity, which fades from 1 to 0 between FadeAt (2.9) and Loop (3.3)
            // and multiplies every piece.
            float scene = 1f - CardArtAnimation.Phase(t, FadeAt, Loop - FadeAt);
            float hit = t - Hit;

            // The card - rises up the field until the skull strikes it, then is knocked forward and down.
            Vector2 at;
            float wobble, size = CardSize, alpha = scene;
            // The glow holds at full until the hit, then drains over 0.25s, and the sparkles are
            // tied to it.
            float glow = hit < 0f ? 1f : 1f - CardArtAnimation.Phase(t, Hit, 0.25f);
            if (hit < 0f)
            {
                // Before the hit the card eases from Low to High over the first 0.9s and then bobs
                // slightly there.
                float rising = CardArtAnimation.EaseOut(CardArtAnimation.Phase(t, 0f, Rise));
                at = Vector2.Lerp(Low, High, rising) + new Vector2(0f, 0.012f * Mathf.Sin(t * 4f));
                wobble = 6f * Mathf.Sin(t * 3f);
            }
            else
            {
                float fall = CardArtAnimation.Phase(t, Hit, Fall);
                at = Vector2.Lerp(High, Sink, fall * fall);
                // This starts from the wobble value the card had at the moment of the hit, 6 *
                // sin(1.2 * 3), so the spin continues without a jump and then adds up to 300
                // degrees.
                wobble = 6f * Mathf.Sin(Hit * 3f) + 300f * CardArtAnimation.EaseOut(fall);
                size = CardSize * Mathf.Lerp(1f, 0.25f, fall);
                // The card fades out from 1.65s to 1.85s, so it is gone before the padlock appears
                // at 1.95s.
                alpha = scene * (1f - CardArtAnimation.Phase(t, LockAt - 0.3f, 0.2f));
            }
            CardArtAnimation.Tint(_card, Color.Lerp(Gold, Dead, CardArtAnimation.Phase(t, Hit, 0.3f)));
            Place(_card, at, size, wobble, alpha);

            // The fortune glow soaked up off it.
            Place(_glow, at, CardSize * 1.6f, 0f,
                scene * glow * (0.45f + 0.15f * Mathf.Sin(t * 5f)) * CardArtAnimation.Phase(t, 0.1f, 0.4f));

            // Sparkles off the card - the fortune that is about to be eaten.
            for (int i = 0; i < Sparkles; i++)
            {
                // The i / Sparkles offset staggers the four sparkles by a quarter cycle, and
                // sin(twinkle * PI) shrinks each one to nothing at both ends of its cycle.
                float twinkle = Mathf.Repeat(t * 1.3f + i / (float)Sparkles, 1f);
                if (glow <= 0f || t < 0.3f) { CardArtAnimation.Hide(_sparkles[i]); continue; }
                // The steps of 1.7 radians scatter the sparkles around an ellipse slightly wider
                // than it is tall around the card.
                float around = i * 1.7f + 0.6f;
                Vector2 sp = Shift(at, new Vector2(Mathf.Cos(around) * CardSize * 0.55f,
                    Mathf.Sin(around) * CardSize * 0.5f));
                Place(_sparkles[i], sp, 0.08f * Mathf.Sin(twinkle * Mathf.PI), twinkle * 180f, scene * glow);
            }

            // The skull - marching down onto the card, then streaking off once it has landed.
            if (t < Form)
            {
                CardArtAnimation.Hide(_skull);
                CardArtAnimation.Hide(_eyes);
            }
            else
            {
                Vector2 skull;
                float skullAlpha = scene;
                // The strike point sits just above the top of the card at its High resting place.
                Vector2 strike = Shift(High, new Vector2(0f, CardSize * 0.55f));
                if (t < Hit - 0.15f)
                {
                    skull = SkullFrom;
                    skullAlpha *= CardArtAnimation.Phase(t, Form, 0.2f);
                }
                else if (t < Hit)
                {
                    // The dive takes the last 0.15s before the hit, and squaring it makes the
                    // skull accelerate into the card.
                    float dive = CardArtAnimation.Phase(t, Hit - 0.15f, 0.15f);
                    skull = Vector2.Lerp(SkullFrom, strike, dive * dive);
                }
                else
                {
                    // After the hit the skull rebounds upward and fades out.
                    float flight = CardArtAnimation.EaseOut(CardArtAnimation.Phase(t, Hit, 0.5f));
                    skull = Vector2.Lerp(strike, new Vector2(0.5f, 0.85f), flight);
                    // The skull fades out from 1.7s over 0.6s while it rebounds toward the top of
                    // the scene.
                    skullAlpha *= 1f - CardArtAnimation.Phase(t, LockAt - 0.25f, Fall);
                }
                Place(_skull, skull, SkullSize, 0f, skullAlpha);
                Place(_eyes, skull, SkullSize, 0f, skullAlpha * (0.8f + 0.2f * Mathf.Sin(t * 14f)));
            }

            // The padlock - snapping shut where the card sank.
            float lockAppear = CardArtAnimation.Phase(t, LockAt, 0.15f);
            if (lockAppear > 0f)
            {
                // The padlock starts at 1.4 times its final size and settles to full size through
                // Spring over 0.4s.
                float snap = CardArtAnimation.Spring(CardArtAnimation.Phase(t, LockAt, 0.4f));
                Place(_lock, Sink, 0.2f * Mathf.Lerp(1.4f, 1f, snap), 0f, scene * lockAppear);
            }
            else CardArtAnimation.Hide(_lock);

            // This brief shake, lasting 0.08s from the lock moment, is separate from the Strike,
            // which marks the hit.
            if (t > LockAt && t < LockAt + 0.08f) Shake(0.01f);
        }
    }
}
