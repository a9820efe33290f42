/*
 * Loops a bite. A two-part jaw rests, dashes from Start to End, snaps on the prey, chews, then
 * walks back while the prey regrows. Each stage is a Phase window chained from DashAt, and both
 * jaws share one position and split the open angle between them.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    public class ApexPredatorArt : CardArtAnimation
    {
        protected override float Loop => 2.6f;

        private static readonly Vector2 Start = new Vector2(0.24f, Y);
        private static readonly Vector2 End = new Vector2(0.66f, Y);
        private static readonly Vector2 Prey = new Vector2(0.76f, Y);
        /// <summary>
        /// Y is a const, so the vectors above can use it even though they are declared first.
        /// </summary>
        private const float Y = 0.42f;
        private const float BeastSize = 0.5f;
        private const float PreySize = 0.2f;
        private const float Open = 70f;
        private const float DashAt = 0.6f;
        private const float DashTime = 0.35f;
        private const float ChewTime = 0.6f;

        private Image _prey, _top, _bottom, _spark;

        protected override void Build()
        {
            _prey = Piece("player", EnemyColor);
            _bottom = Piece("jaw_bottom", PlayerColor);
            _top = Piece("jaw_top", PlayerColor);
            _spark = Piece("spark");
        }

        protected override void Animate(float t)
        {
            const float caught = DashAt + DashTime;
            float travel = Phase(t, DashAt, DashTime);
            float bite = Phase(t, caught, ChewTime);
            float swallow = Phase(t, caught + ChewTime + 0.2f, ChewTime);

            // While dashing, the mouth opens to Open over the first 30 percent, holds until 80
            // percent, then shuts linearly. After arrival, |sin(3πb)| gives three chews of up to
            // 18 degrees.
            float open = travel <= 0f ? 0f
                       : travel < 1f ? (travel < 0.3f ? Open * EaseOut(travel / 0.3f) : travel < 0.8f ? Open : Open * (1f - travel) / 0.2f)
                       : bite < 1f ? 18f * Mathf.Abs(Mathf.Sin(bite * Mathf.PI * 3f)) : 0f;

            Vector2 pos = travel < 1f ? Vector2.Lerp(Start, End, EaseInOut(travel)) : Vector2.Lerp(End, Start, EaseInOut(swallow));
            float idle = travel <= 0f || swallow > 0f ? Mathf.Sin(t * 9f) * 0.015f : 0f;
            pos += new Vector2(0f, idle);
            if (travel > 0f && travel < 1f) Shake(0.006f);

            Place(_top, pos, BeastSize, open / 2f, 1f, 1f, 1f);
            Place(_bottom, pos, BeastSize, -open / 2f, 1f, 1f, 1f);

            // prey waits until it is eaten, then pops back in at the end of the loop
            bool eaten = travel >= 1f && swallow < 1f;
            // Regrow starts at 2.25 s, but the prey is only drawn once swallow ends at 2.35 s, so
            // it appears already about 29 percent into its spring.
            float regrow = Phase(t, Loop - DashTime, DashTime);
            if (!eaten) Place(_prey, Prey, PreySize * (swallow >= 1f ? Spring(regrow) : 1f), 0f, 1f, 1f, 1f);
            else Hide(_prey);

            float snap = Phase(t, caught, 0.2f);
            if (snap > 0f && snap < 1f)
                Place(_spark, Shift(pos, new Vector2(BeastSize * 0.3f, 0f)), 0.2f, snap * 300f, 1f - snap, 1f, 1f);
            else Hide(_spark);
        }
    }
}
