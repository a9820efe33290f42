using JeusticeHazards.Art;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// <see cref="CurseOfFlesh"/>: the flesh rots - a death cross stamps the heart and it withers away.
    /// </summary>
    public class CurseOfFleshArt : CurseBrandArt
    {
        private static readonly Color Dead = new Color(0.45f, 0.4f, 0.45f);
        private static readonly Color Curse = new Color(0.7f, 0.3f, 1f);
        private static readonly Vector2 Center = new Vector2(0.5f, 0.5f);
        private const float HeartSize = 0.42f;
        private const float Slam = 1.2f;
        private const float Wither = 0.6f;

        private Image _heart, _cross;

        /// <summary>The cross slams - where the shake marks the strike.</summary>
        protected override float Strike => Slam + 0.15f;

        protected override float Loop => 3f;

        protected override void BuildScene()
        {
            _heart = Piece("heart");
            _cross = Piece("cross", Curse);
        }

        protected override void AnimateScene(float t)
        {
            // Two sine cycles within Slam, clipped positive, give two heartbeats of 0.3s each
            // before the cross lands at 1.2s.
            float beat = t < Slam ? Mathf.Max(0f, Mathf.Sin(t / Slam * Mathf.PI * 2f * 2f)) : 0f;
            // Timeline: cross 1.2 to 1.35, wither 1.4 to 2.0, sink and fade 2.0 to 2.8, then 0.2s
            // empty before the 3s loop.
            float wither = CardArtAnimation.Phase(t, Slam + 0.2f, Wither);
            float fade = CardArtAnimation.Phase(t, 2f, 0.8f);
            CardArtAnimation.Tint(_heart, Color.Lerp(Color.white, Dead, wither));

            // The heart sinks away as it fades.
            Vector2 hp = Center + new Vector2(0f, -0.15f * CardArtAnimation.EaseInOut(fade));
            Place(_heart, hp, HeartSize * (1f + 0.12f * beat) * (1f - 0.25f * wither), 0f, 1f - fade);

            // A death cross stamps down and is left behind it.
            float stamp = CardArtAnimation.Phase(t, Slam, 0.15f);
            // The cross shrinks from 2× to 0.9× the heart over 0.15s and rides hp, so it sinks
            // with the heart.
            if (stamp > 0f)
                Place(_cross, hp, HeartSize * Mathf.Lerp(2f, 0.9f, stamp), 0f, stamp * (1f - fade));
            else CardArtAnimation.Hide(_cross);

            // The shake starts as the stamp completes, at Strike.
            if (t > Slam + 0.15f && t < Slam + 0.25f) Shake(0.012f);
        }
    }
}
