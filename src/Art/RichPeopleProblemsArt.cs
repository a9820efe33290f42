using UnityEngine;
using UnityEngine.UI;
using Vector2 = UnityEngine.Vector2;
using Image = UnityEngine.UI.Image;
using Mathf = UnityEngine.Mathf;
using Color = UnityEngine.Color;

namespace LanroRex.Art
{
    /// <summary>
    /// Rich People Problems: a gold card drops in and fades with a sparkle,
    /// three epic cards spread into a fan and then sink away, and the player
    /// bounces as they go.
    /// </summary>
    public class RichPeopleProblemsArt : CardArtAnimation
    {
        private static readonly Vector2 Hero = new Vector2(0.5f, 0.18f);
        private static readonly Vector2 Top = new Vector2(0.5f, 0.62f);
        private static readonly Color Gold = new Color(1f, 0.82f, 0.25f);
        private static readonly Color Epic = new Color(0.78f, 0.49f, 1f);

        private readonly Image[] _epics = new Image[3];

        private Image _hero;
        private Image _gold;
        private Image _sparkle;

        protected override float Loop { get { return 3.5f; } }

        protected override void Build()
        {
            _hero = Piece("player", PlayerColor);
            for (int i = 0; i < _epics.Length; i++) _epics[i] = Piece("card", Epic);
            _gold = Piece("card", Gold);
            _sparkle = Piece("twinkle", new Color(1f, 0.95f, 0.7f));
        }

        protected override void Animate(float t)
        {
            // The gold card drops from 0.3 above Top during the first 0.5 s.
            float drop = EaseInOut(Phase(t, 0f, 0.5f));
            // A ±6° wobble runs only from 0.5 to 1.0 s.
            float settle = Phase(t, 0.5f, 0.5f) > 0f && t < 1f ? Mathf.Sin(t * 60f) * 6f : 0f;
            // From 1.0 to 1.15 the card grows by 30% and fades out.
            float held = Phase(t, 1f, 0.15f);
            Place(_gold, Shift(Top, new Vector2(0f, 0.3f * (1f - drop))), 0.36f * (1f + 0.3f * held),
                settle, 1f - held);

            // The sparkle runs from 0.95 to 1.35, with its size as a sine bump so it starts and
            // ends at zero.
            float sparkle = Phase(t, 0.95f, 0.4f);
            if (sparkle > 0f && sparkle < 1f) Place(_sparkle, Top, 0.5f * Mathf.Sin(sparkle * Mathf.PI),
                sparkle * 90f);
            else Hide(_sparkle);

            // The three epic cards spread into a fan, then sink away below it
            // and fade out at the end of the loop.
            float rise = EaseInOut(Phase(t, 1f, 0.4f));
            float cycleFrom = 1.8f;
            // The cards sink from 1.8 to 2.7.
            float settled = Phase(t, cycleFrom, 0.9f);
            // The fade runs from 3.1 to 3.4, so the cards are gone before the loop restarts at
            // 3.5.
            float cycleOut = 1f - Phase(t, 3.1f, 0.3f);

            for (int i = 0; i < _epics.Length; i++)
            {
                // Fan position -1, 0 or 1, spread 0.25 apart, the middle one raised.
                float flair = i - 1;
                // Spread out, the x positions are -0.25, 0 and 0.25, and only the middle card
                // rises by 0.04.
                Vector2 center = new Vector2(flair * 0.25f * rise, 0.04f * rise * (1f - Mathf.Abs(flair)));
                // Where they sink to, below the fan.
                Vector2 hidden = new Vector2(flair * 0.12f, -0.3f);
                Vector2 at = Shift(Top, Vector2.Lerp(center, hidden, EaseInOut(settled)));
                float rot = Mathf.Lerp(-flair * 18f * rise, -flair * 30f, settled) + Mathf.Sin(t * 3f + i) * 4f;
                // The rise > 0 check keeps the cards invisible until 1.0 s.
                Place(_epics[i], at, Mathf.Lerp(0.3f, 0.22f, settled), rot,
                    rise > 0f ? cycleOut : 0f);
            }

            // The bounce begins at 2.5, reaches full height by 2.7, and is damped by cycleOut as
            // the cards fade.
            float receive = Phase(t, 2.5f, 0.5f * 0.4f);
            Place(_hero, Shift(Hero, new Vector2(0f, receive * Mathf.Abs(Mathf.Sin(t * 7f)) * 0.04f * cycleOut)),
                0.26f, 0f, 1f);
        }
    }
}
