using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// BIG MAG: the magazine grows taller and its rounds settle in
    /// bottom-up one by one, then everything fades out.
    /// </summary>
    public class BigMagArt : CardArtAnimation
    {
        private const int Rounds = 7;
        private const float Bottom = 0.08f;
        private const float Width = 0.17f;
        private const float RoundStep = 0.075f;
        private const float Every = 0.20f;

        protected override float Loop => 2.8f;

        private Image _mag;
        private Image[] _rounds;

        protected override void Build()
        {
            _mag = Piece("magazine");
            _rounds = new Image[Rounds];
            for (int i = 0; i < Rounds; i++) _rounds[i] = Piece("round");
        }

        protected override void Animate(float t)
        {
            // Runs from 2.4s to 2.75s, finishing before the 2.8s loop ends.
            float fade = Phase(t, Loop - 0.4f, 0.35f);

            // rounds settle in one by one; the magazine grows to fit them
            int count = Mathf.Min(Rounds, Mathf.FloorToInt(t / Every) + 1);
            // Keeps growing after the last round, so the final spring still completes once local
            // passes 0.30.
            float local = t - (count - 1) * Every;
            // With three rounds this is 0.2 + 3 * 0.075 = 0.425.
            float height = 0.20f + count * RoundStep;
            float newest = count < Rounds || local < 0.30f
                ? Spring(Mathf.Clamp01(local / 0.30f)) : 1f;

            // The magazine springs from its previous height to the new one, one RoundStep taller.
            float shown = Mathf.Lerp(height - RoundStep, height, newest);
            PlaceBox(_mag, new Vector2(0.5f, Bottom + shown / 2f),
                new Vector2(Width, shown), 0f, 1f - fade);

            for (int i = 0; i < Rounds; i++)
            {
                if (i >= count) { Hide(_rounds[i]); continue; }
                // While fading, the rounds also sink by up to 0.5.
                float r = 0.14f + i * RoundStep - fade * 0.5f;
                float settle = i == count - 1
                    ? Spring(Mathf.Clamp01(local / 0.25f)) : 1f;
                Place(_rounds[i], new Vector2(0.5f, r), 0.05f * settle, 0f, 1f - fade);
            }

            // a small kick as each new round lands
            if (local < 0.08f && count <= Rounds && fade <= 0f) Shake(0.006f);
        }
    }
}
