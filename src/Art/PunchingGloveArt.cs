/*
 * A player throws a glove past a wall at the enemy. The glove flies from 0.4 for 0.45, then pulses
 * and fades at the target for 0.25. From 0.85 the enemy is knocked off on a spinning arc, and it
 * slides back into place over the loop's last 0.4.
 */
using UnityEngine;

namespace LanroRex.Art
{
    public class PunchingGloveArt : CardArtAnimation
    {
        private static readonly Vector2 Left = new Vector2(0.18f, 0.3f);
        private static readonly Vector2 Right = new Vector2(0.7f, 0.3f);
        private static readonly Color Wall = new Color(0.45f, 0.45f, 0.5f);
        private const float PlayerSize = 0.22f;
        private const float Throw = 0.4f;
        private const float Flight = 0.45f, Fly = 0.9f;

        private UnityEngine.UI.Image _left, _right, _wall, _glove;
        protected override float Loop => 2.6f;

        protected override void Build()
        {
            _wall = Piece("square", Wall);
            _left = Piece("player", PlayerColor);
            _right = Piece("player", EnemyColor);
            _glove = Piece("glove");
        }

        protected override void Animate(float t)
        {
            Place(_left, Left, PlayerSize);
            PlaceBox(_wall, new Vector2(0.44f, 0.35f), new Vector2(0.06f, 0.5f), 0f, 1f);

            // The glove flies past the wall
            float out1 = Phase(t, Throw, Flight);
            // back is 0.85, the moment the glove arrives; the pulse and the knock-off both start
            // there.
            float back = Throw + Flight;
            if (out1 > 0f && out1 < 1f)
            {
                Vector2 p = Vector2.Lerp(Shift(Left, new Vector2(0.15f, 0.04f)),
                    Shift(Right, new Vector2(-0.14f, 0.04f)), out1);
                Place(_glove, p, 0.16f);
            }
            else if (t >= back && t < back + 0.25f)
            {
                float k = (t - back) / 0.25f;
                Place(_glove, Shift(Right, new Vector2(-0.14f, 0.04f)), 0.16f *
                    (1f + 0.3f * Mathf.Sin(k * Mathf.PI)), 0f, 1f - k);
            }
            else
                Hide(_glove);

            // The target gets knocked away, then slides back
            float ko = Phase(t, back, Fly);
            // out2 starts at 2.2 and reuses Throw (0.4) as its length.
            float out2 = Phase(t, Loop - Throw, Throw);
            Vector2 end = Shift(Right, new Vector2(0.55f, 0.3f));
            Vector2 off = Vector2.Lerp(Right, end, EaseOut(ko)) +
                          new Vector2(0f, Mathf.Sin(ko * Mathf.PI) * 0.15f);
            Vector2 p2 = Vector2.Lerp(off, Right, out2);
            // While out2 is 0, the fifth argument fades from 1.55 to 1.75, ending as the knock-off
            // does; once the slide back starts, it rises with out2.
            Place(_right, p2, PlayerSize, -ko * 200f, out2 > 0 ? out2 : 1f - Phase(t, back + Fly - 0.2f, 0.2f));
            if (t > back && t < back + 0.08f)
                Shake(0.012f);
        }
    }
}
