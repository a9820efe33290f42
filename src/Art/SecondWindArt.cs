/*
 * Animates the Second Wind card over a 3.2-second loop. During the first second the health bar
 * drops in three steps to 0.45. It then refills to full over 1.4 s while a green burst expands
 * from the player and three hearts float up. The bar turns red while it is below half.
 */
using LanroRex.Cards;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Second Wind: HP drains in steps, the wind bursts out, and it refills.
    /// </summary>
    public class SecondWindArt : CardArtAnimation
    {
        private static readonly Vector2 Body = new Vector2(0.5f, 0.3f);

        private static readonly Color Green = new Color(0.35f, 0.9f, 0.4f);

        private static readonly Color Red = new Color(0.9f, 0.25f, 0.25f);

        private const float PlayerSize = 0.3f;

        private const float BarWidth = 0.5f;

        private const float BarHeight = 0.06f;

        /// <summary>
        /// Drain and Refill are the two phase durations; the burst and the hearts are timed from
        /// the end of Drain.
        /// </summary>
        private const float Drain = 1f;

        private const float Refill = 1.4f;

        private Image _player;

        private Image _barBack;

        private Image _bar;

        private Image _burst;

        private Image[] _hearts;

        protected override float Loop => Drain + Refill + 0.8f;


        protected override void Build()
        {
            _burst = Piece("smoke", Green);
            _player = Piece("player", PlayerColor);
            _barBack = Piece("square", new Color(0.15f, 0.15f, 0.18f));
            _bar = Piece("square", Green);
            _hearts = new Image[3];
            for (int i = 0; i < _hearts.Length; i++)
            {
                _hearts[i] = Piece("heart");
            }
        }


        protected override void Animate(float t)
        {
            Place(_player, Body, PlayerSize);

            float frac;
            if (t < Drain)
            {
                // steps rather than a slide, so you can watch the damage landing
                frac = 1f - 0.55f * Mathf.Floor(t / Drain * 3f + 1f) / 3f;
            }
            else
            {
                // Starts from 0.45, the last drain step, so the bar does not jump when refilling
                // begins.
                frac = Mathf.Lerp(1f - 0.55f, 1f, EaseOut(Phase(t, Drain, Refill)));
            }

            // The bar sits 0.1 above the top of the player, at y = 0.3 + 0.15 + 0.1 = 0.55.
            Vector2 bar = new Vector2(Body.x, Body.y + PlayerSize / 2f + 0.1f);
            float width = BarWidth / Aspect;
            PlaceBox(_barBack, bar, new Vector2(BarWidth, BarHeight), 0f);
            PlaceBox(_bar, new Vector2(bar.x - width / 2f + width * frac / 2f, bar.y), new Vector2(BarWidth * frac, BarHeight), 0f);
            // Red only while frac < 0.5, which covers the last drain step and the start of the
            // refill.
            Tint(_bar, frac < 0.5f ? Red : Green);

            float burst = Phase(t, Drain, 0.5f);
            if (burst > 0f && burst < 1f)
            {
                // The burst grows from player size to 0.9 with eased progress over 0.5 s while
                // fading from 0.8.
                Place(_burst, Body, Mathf.Lerp(PlayerSize, 0.9f, EaseOut(burst)), 0f, 0.8f * (1f - burst));
            }
            else
            {
                Hide(_burst);
            }

            for (int i = 0; i < _hearts.Length; i++)
            {
                // The hearts start 0.15, 0.45 and 0.75 s after Drain, and each lasts 0.9 s.
                float p = Phase(t, Drain + 0.15f + i * 0.3f, 0.9f);
                if (p <= 0f || p >= 1f)
                {
                    Hide(_hearts[i]);
                    continue;
                }

                // i - 1 puts the hearts at -0.22, 0 and +0.22 around the body, and each rises 0.4
                // over its life.
                Vector2 pos = Shift(Body, new Vector2((i - 1) * 0.22f, 0.05f + p * 0.4f));
                // Size reaches full in the first quarter, and opacity falls as 1 - p², slowly at
                // first.
                Place(_hearts[i], pos, 0.09f * Mathf.Min(1f, p * 4f), 0f, 1f - p * p);
            }

            // a breath of wind off the burst lands as a small shake on you
            if (burst > 0f && burst < 0.2f)
            {
                // The first 20% of the 0.5 s burst gives 0.1 s of shake.
                Shake(0.015f);
            }
        }
    }
}
