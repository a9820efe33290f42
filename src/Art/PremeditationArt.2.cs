/*
 * Draws a looping duel in which four rounds load into a magazine beside the player while a gold
 * glow builds, then a shot knocks the enemy back. Build creates every piece once, and Animate
 * repositions or hides each one from the loop time t alone. Each effect reads its own Phase
 * window. The rounds and glow use the fill window, the bullet uses ShootAt to ShootAt + Travel
 * (1.9 to 2.3 s), and the impact runs from 2.3 to 2.8 s.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    public class PremeditationArt : CardArtAnimation
    {
        private static readonly Vector2 Left = new Vector2(0.2f, 0.3f), Right = new Vector2(0.8f, 0.3f);
        private static readonly Vector2 Mag = new Vector2(0.2f, 0.68f);
        private static readonly Color Gold = new Color(1f, 0.82f, 0.3f);

        private const int Rounds = 4;
        private const float PlayerSize = 0.2f;
        private const float FillTime = 1.6f;
        private const float ShootAt = 1.9f;
        private const float Travel = 0.4f;
        private const float BoomTime = 0.5f;

        private readonly Image[] _rounds = new Image[Rounds];
        private Image _glow, _left, _right, _bullet, _boom;
        protected override float Loop => 3.2f;

        protected override void Build()
        {
            _glow = Piece("orb", Gold);
            _left = Piece("player", PlayerColor);
            _right = Piece("player", EnemyColor);
            for (var i = 0; i < Rounds; i++) _rounds[i] = Piece("bullet", Gold);
            _bullet = Piece("bullet", Gold);
            _boom = Piece("boom");
        }

        protected override void Animate(float t)
        {
            // Rounds gather in the magazine while the glow builds.
            var gather = Phase(t, 0.1f, FillTime);
            var ready = Phase(t, ShootAt, 0.05f);
            for (var i = 0; i < Rounds; i++)
            {
                // Each round takes a quarter of the gather progress. At gather 0.5 the value is 2
                // - i, so rounds 0 and 1 are full and rounds 2 and 3 are still hidden.
                var appear = Mathf.Clamp01(gather * Rounds - i);
                // The magazine empties once ready reaches 1, which is 0.05 s after ShootAt.
                if (appear <= 0f || ready >= 1f) Hide(_rounds[i]);
                else
                {
                    // This centres the row on Mag with offsets of -0.105, -0.035, 0.035 and 0.105.
                    var at = Shift(Mag, new Vector2((i - 1.5f) * 0.07f, 0f));
                    Place(_rounds[i], at, 0.08f * Spring(appear), 90f);
                }
            }
            // The glow follows gather while loading. After firing it fades back to 0 over 0.3 s.
            var glowK = ready >= 1f ? 1f - Phase(t, ShootAt, 0.3f) : gather;
            Place(_glow, Left, PlayerSize * (1.2f + 0.6f * glowK), 0f, 0.5f * glowK);

            // The duelist braces and fires.
            var kick = Mathf.Sin(Phase(t, ShootAt, 0.25f) * Mathf.PI) * 0.04f;
            Place(_left, Left - new Vector2(kick, 0f), PlayerSize);

            var shot = Phase(t, ShootAt, Travel);
            var impact = Phase(t, ShootAt + Travel, BoomTime);
            // The first half of the impact window raises hit along a quarter sine to 1. The factor
            // then lowers it to 0 over the last Travel seconds of the loop (2.8 to 3.2 s), so the
            // enemy is back in place when the loop wraps.
            var hit = impact > 0f ? Mathf.Sin(Mathf.Min(1f, impact * 2f) * Mathf.PI * 0.5f)
                                    * (1f - Phase(t, Loop - Travel, Travel)) : 0f;

            Place(_right, Right + new Vector2(0.09f * hit, 0f), PlayerSize, -25f * hit);

            if (shot > 0f && shot < 1f)
            {
                // The bullet starts 0.1 right of the player and stops 0.1 short of the enemy, at
                // the enemy's height.
                var pos = Mathf.Lerp(Left.x + 0.1f, Right.x - 0.1f, shot);
                Place(_bullet, new Vector2(pos, Right.y), 0.14f, 0f, 1f, 1.6f);
            }
            else Hide(_bullet);

            if (impact > 0f && impact < 1f)
            {
                Place(_boom, Right, 0.55f * Spring(impact), impact * 30f, 1f - impact, 1f);
                // The shake lasts only the first 30% of the impact and falls linearly. At impact
                // 0.15 its strength is 0.0125.
                if (impact < 0.3f) Shake(0.025f * (1f - impact / 0.3f));
            }
            else Hide(_boom);
        }
    }
}
