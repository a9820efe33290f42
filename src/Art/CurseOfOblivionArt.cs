/*
 * Animates seven coloured cards that spiral into a spinning black hole and vanish one after
 * another, with the hole and its glow pulsing each time one is swallowed. The Rarities array sets
 * both the number of cards and their colours. Card i disappears at FirstSwallow + i *
 * SwallowEvery, and Strike is the moment the last card falls in.
 */
using JeusticeHazards.Art;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// <see cref="CurseOfOblivion"/>: a black hole pulls every card in and swallows them one by one.
    /// </summary>
    public class CurseOfOblivionArt : CurseBrandArt
    {
        private static readonly Color[] Rarities =
        {
            Color.white, new Color(0.35f, 0.6f, 1f), new Color(1f, 0.4f, 0.75f),
            new Color(0.65f, 0.3f, 1f), new Color(1f, 0.75f, 0.2f),
            Color.white, new Color(0.35f, 0.6f, 1f)
        };
        private static readonly Color Glow = new Color(0.55f, 0.15f, 0.9f);
        private const float HoleSize = 0.62f;
        private const float Orbit = 0.4f;
        private const float CardSize = 0.2f;

        private Image _glow, _hole;
        private Image[] _cards;
        private static readonly Vector2 HoleAt = new Vector2(0.5f, 0.45f);
        private const float FirstSwallow = 0.9f;
        private const float SwallowEvery = 0.22f;

        protected override float Loop => 3.4f;

        /// <summary>The last card falls in - where the pull is hardest.</summary>
        protected override float Strike
        {
            get
            {
                // With 7 cards, this is 0.9 + 6 * 0.22 = 2.22s.
                return FirstSwallow + (Rarities.Length - 1) * SwallowEvery;
            }
        }

        protected override void BuildScene()
        {
            _glow = Piece("orb", Glow);
            _hole = Piece("blackhole");
            _cards = new Image[Rarities.Length];
            for (int i = 0; i < _cards.Length; i++) _cards[i] = Piece("card", Rarities[i]);
        }

        protected override void AnimateScene(float t)
        {
            // How hard it is pulling now - spikes when a card falls in, and the last card hits hardest.
            float pull = 0f;
            for (int i = 0; i < Rarities.Length; i++)
            {
                float into = t - (FirstSwallow + i * SwallowEvery);
                // Each swallow adds a pulse that decays quickly, and the strongest current pulse
                // wins. For example, 0.1s after a swallow the pull is about exp(-0.7) ≈ 0.5, and
                // the last card's pulse is scaled by 1.6.
                if (into >= 0f) pull = Mathf.Max(pull, Mathf.Exp(-7f * into) * (i == Rarities.Length - 1 ? 1.6f : 1f));
            }
            // The hole's rotation follows real time rather than t, so it keeps turning smoothly
            // across loop restarts.
            float spin = Time.unscaledTime;
            Place(_glow, HoleAt, HoleSize * (1.15f + 0.15f * pull), 0f, 0.35f + 0.35f * pull);
            Place(_hole, HoleAt, HoleSize * (1f + 0.08f * pull), -spin * 120f, 1f);

            // The cards fly in one after another, spiralling, and are gone once they have fallen.
            float appear = CardArtAnimation.Phase(t, 0f, 0.35f);
            for (int i = 0; i < Rarities.Length; i++)
            {
                float falls = FirstSwallow + i * SwallowEvery;
                // The card's progress runs from 0 at the start of the loop to 1 at its own fall
                // time, so later cards travel more slowly.
                float into = Mathf.Clamp01(t / falls);
                if (into >= 1f) { CardArtAnimation.Hide(_cards[i]); continue; }
                // The cards start evenly spaced around the circle, drift at 1.1 rad/s, and whirl
                // faster as into² grows.
                float around = i * Mathf.PI * 2f / Rarities.Length + 1.1f * t + 5f * into * into;
                float radius = Orbit * (1f - Mathf.Pow(into, 1.6f));
                Vector2 at = Shift(HoleAt, new Vector2(Mathf.Cos(around), Mathf.Sin(around)) * radius);
                float size = CardSize * (1f - 0.75f * into * into);
                // The cards fade in over the first 0.35s and fade out over the last 15% of their
                // fall.
                float alpha = appear * (1f - CardArtAnimation.Phase(into, 0.85f, 0.15f));
                float stretch = 1f + 0.9f * into * into;
                // The rotation turns each card to face along its path. The stretch makes the card
                // up to 1.9 times taller and correspondingly narrower as it falls in.
                Place(_cards[i], at, size, around * Mathf.Rad2Deg + 90f + 40f * into, alpha, 1f / stretch, stretch);
            }
        }
    }
}
