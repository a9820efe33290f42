/*
 * Loops three shots, each one Step long. Animate works out which shot is running and how far into
 * it t is, then drives the health bar, the charge pulse, the bullet and the burst from those two
 * values. hits is the share of health lost, and it sets bullet size, bullet colour and burst size,
 * so each later shot looks angrier.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Your health drops a step with each shot, and the lower it gets,
    /// the bigger and redder your bullets and their bursts become.
    /// </summary>
    public class AdrenalineArt : CardArtAnimation
    {
        protected override float Loop => 2.9f;

        private static readonly Vector2 Left = new Vector2(0.20f, 0.32f);
        private static readonly Vector2 Right = new Vector2(0.80f, 0.32f);
        private static readonly Color Calm = new Color(1f, 0.85f, 0.4f);
        private static readonly Color Rage = new Color(1f, 0.15f, 0.1f);
        private const float PlayerSize = 0.2f;
        private const float Step = 0.7f;     // one full shot cycle
        private const float Travel = 0.35f;
        private const float BarWidth = 0.3f;

        private Image _barBack, _bar, _pulse, _left, _right, _bullet, _boom;

        private const int Shots = 3;

        protected override void Build()
        {
            _barBack = Piece("square", new Color(0.15f, 0.15f, 0.18f));
            _bar = Piece("square", new Color(0.4f, 0.9f, 0.4f));
            _pulse = Piece("orb", Rage);
            _left = Piece("player", PlayerColor);
            _right = Piece("player", EnemyColor);
            _bullet = Piece("bullet", Calm);
            _boom = Piece("boom");
        }

        protected override void Animate(float t)
        {
            // which shot of the cycle, capped at the last one
            int shot = Mathf.Min(Shots - 1, Mathf.FloorToInt(t / Step));
            float st = t - shot * Step;
            // the bar drops a step at each shot, then refills at the end
            float hits = t >= Step * Shots ? 1f - Phase(t, Step * Shots + 0.2f, 0.5f)
                       : Mathf.Lerp(shot, shot + 1, EaseOut(Mathf.Clamp01(st / 0.15f))) / (Shots + 0.5f);
            // hits climbs over the first 0.15 s of each shot and is divided by 3.5, so the third
            // shot leaves health at about 0.14. Once the shots end, hits jumps to 1 and drains to
            // 0 from 2.3 s over 0.5 s.
            float health = 1f - hits;
            Vector2 barAt = new Vector2(Left.x, Left.y + 0.18f);
            PlaceBox(_barBack, barAt, new Vector2(BarWidth, 0.04f), 0f, 1f);
            Tint(_bar, Color.Lerp(new Color(1f, 0.25f, 0.2f), new Color(0.4f, 0.9f, 0.4f), health));
            PlaceBox(_bar, Shift(barAt, new Vector2(-BarWidth * (1f - health) / 2f, 0f)), new Vector2(BarWidth * health, 0.04f), 0f, 1f);

            bool shooting = t < Step * Shots;
            float nextShot = t < Step * Shots ? 1f - Mathf.Clamp01(st / Travel) : 0f;
            // nextShot is 1 as each cycle begins and falls to 0 over Travel. The pulse is scaled
            // by hits, so it starts invisible and brightens with every shot.
            Place(_pulse, Left, PlayerSize * (1.3f + 0.5f * (1f - nextShot)), 0f, 0.6f * nextShot * hits * 2f, 1f, 1f);
            Place(_left, Left, PlayerSize * (1f + 0.08f * nextShot), 0f, 1f, 1f, 1f);

            // Within each cycle the bullet flies from st 0.2 to 0.55, and then the burst runs from
            // 0.55 for 0.3 s.
            float flying = shooting ? Phase(st, 0.2f, Travel) : 0f;
            float burst = shooting ? Phase(st, 0.55f, 0.3f) : 0f;
            // the target recoils on each hit
            Place(_right, Right + new Vector2(0.04f * Mathf.Sin(burst * Mathf.PI), 0f), PlayerSize, 0f, 1f, 1f, 1f);
            if (flying > 0f && flying < 1f)
            {
                // Color.Lerp clamps its factor, so from hits of about 0.71 the bullet is fully
                // Rage. The third shot, at about 0.86, reaches it.
                Tint(_bullet, Color.Lerp(Calm, Rage, hits * 1.4f));
                float x = Mathf.Lerp(Left.x + PlayerSize / 2f, Right.x - PlayerSize / 2f, flying);
                Place(_bullet, new Vector2(x, Right.y), 0.06f + 0.1f * hits, 0f, 1f, 1.5f, 1f);
            }
            else Hide(_bullet);

            if (burst > 0f && burst < 1f)
                Place(_boom, Right, (PlayerSize + 0.4f * hits) * Spring(burst), burst * 30f, 1f - burst, 1f, 1f);
            else Hide(_boom);
        }
    }
}
