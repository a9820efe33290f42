/*
 * Loops a player taking four kills, one every 0.6 s. With each kill it grows by 12% of its base
 * size and flexes briefly, and a skull trophy pops into a row above its head with a burst of
 * sparks. After a 0.8 s hold, the skulls fade out. The body's size sets the head height, so the
 * trophies rise as the body grows.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    public class FireUpArt : CardArtAnimation
    {
        private const int Kills = 4;
        private const float Every = 0.6f;
        private const float Hold = 0.8f;
        private const float BodySize = 0.3f;

        private static readonly Color Skull = new Color(1f, 0.6f, 0.2f);

        private Image _player;
        private Image[] _skulls;
        private Image[] _sparks;

        /// <summary>
        /// 4 × 0.6 + 0.8 = 3.2 s.
        /// </summary>
        protected override float Loop => Kills * Every + Hold;

        protected override void Build()
        {
            _player = Piece("player", PlayerColor);
            _skulls = new Image[Kills];
            _sparks = new Image[Kills];
            for (int k = 0; k < Kills; k++) { _sparks[k] = Piece("spark", Skull); _skulls[k] = Piece("skull", Skull); }
        }

        protected override void Animate(float t)
        {
            // The body swells with every skull it takes.
            int kills = Mathf.Min(Kills, Mathf.FloorToInt(t / Every));
            // dead is the skulls' opacity, fading over the last 0.3 s.
            float dead = 1f - Phase(t, Loop - 0.3f, 0.3f);

            // Each skull it takes makes it bigger...
            float beat = t - kills * Every;
            // A flex of up to +0.04 over the 0.3 s after each kill.
            float flex = kills > 0 && beat < 0.3f ? 0.04f * Mathf.Sin(beat / 0.3f * Mathf.PI) : 0f;

            // ...and with it the trophies stacked above its head.
            float size = BodySize * (1f + 0.12f * kills) + flex;

            Vector2 body = new Vector2(0.5f, 0.12f) + new Vector2(0f, size / 2f);
            Place(_player, body, size);

            float head = body.y + size / 2f + 0.14f;
            for (int k = 0; k < Kills; k++)
            {
                // Skull k appears at (k + 1)·0.6 s, the same moment kills starts counting it.
                float since = t - (k + 1) * Every;
                if (since < 0f) { Hide(_skulls[k]); Hide(_sparks[k]); continue; }

                // The skulls sit 0.2 apart, centred on x = 0.5, with offsets from -0.3 to 0.3.
                Vector2 at = Shift(new Vector2(0.5f, head), new Vector2((k - 1.5f) * 0.2f, 0f));
                Place(_skulls[k], at, 0.16f * Spring(since / 0.35f), 0f, dead);
                float tear = since / 0.3f;
                // The spark grows, spins and fades over 0.3 s.
                if (tear < 1f) Place(_sparks[k], at, 0.3f * tear, tear * 90f, 1f - tear);
                else Hide(_sparks[k]);
            }
        }
    }
}
