using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Choose Your Fate: the hero, with three cards fanned above them. The cards flick up and turn
    /// face up one by one. The middle one rises while the other two fade, and a glint marks it.
    /// </summary>
    public class ChooseYourFateArt : CardArtAnimation
    {
        private static readonly Vector2 Hero = new Vector2(0.5f, 0.18f);
        private static readonly Vector2 Fan = new Vector2(0.5f, 0.58f);
        private static readonly Color Gold = new Color(1f, 0.82f, 0.25f);

        private readonly Image[] _cards = new Image[3];
        private Image _hero;
        private Image _sparkle;

        protected override float Loop => 4f;

        protected override void Build()
        {
            _hero = Piece("player", PlayerColor);
            for (int i = 0; i < _cards.Length; i++)
                _cards[i] = Piece("card");
            _sparkle = Piece("twinkle", new Color(1f, 0.95f, 0.7f));
        }

        protected override void Animate(float t)
        {
            // Everything fades out from 3.5 to 3.9 s, just inside the 4 s loop.
            float fade = Phase(t, 3.5f, 0.4f);

            // The hero stands at the bottom.
            Place(_hero, Hero, 0.24f, 0f, 1f - fade);

            float glint = EaseInOut(Phase(t, 2.3f, 0.5f));

            for (int i = 0; i < _cards.Length; i++)
            {
                int slot = i - 1;   // -1 left, 0 centre, 1 right

                // Each card flicks up into the fan, left first.
                float up = EaseOut(Phase(t, 0.1f + 0.12f * i, 0.35f));
                // Cards start 0.25 below the fan and spread out to ±0.22, and the outer two sit
                // 0.03 lower.
                Vector2 spot = Shift(Fan, new Vector2(slot * 0.22f * up, -0.25f * (1f - up) - Mathf.Abs(slot) * 0.03f));

                // They turn face up one after another, narrowing to an edge mid-turn.
                float turn = Phase(t, 0.8f + 0.35f * i, 0.3f);
                // Width is 1 when flat, 0 edge-on at turn 0.5, and 1 again at the end.
                float squash = Mathf.Abs(Mathf.Cos(turn * Mathf.PI));
                // The face swaps to gold at turn 0.5, exactly when the card is edge-on, so the
                // swap is never seen.
                Tint(_cards[i], turn >= 0.5f ? Gold : Color.white);

                // The middle one rises and grows; the other two fade away.
                float alpha = up * (1f - fade);
                if (slot == 0)
                    spot = Shift(spot, new Vector2(0f, 0.08f * glint));
                else
                    alpha *= 1f - glint;

                float cardSize = slot == 0 ? 0.30f * (1f + 0.15f * glint) : 0.26f;
                // The outer cards tilt 12 degrees each way and straighten as the glint comes in.
                Place(_cards[i], spot, cardSize, -slot * 12f * up * (1f - glint), alpha, squash);
            }

            float flash = Phase(t, 2.7f, 0.45f);

            if (flash > 0f && flash < 1f)
                Place(_sparkle, Shift(Fan, new Vector2(0.12f, 0.2f)), 0.26f * Mathf.Sin(flash * Mathf.PI), flash * 90f, 1f);
            else
                Hide(_sparkle);
        }
    }
}
