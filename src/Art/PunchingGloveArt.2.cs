/*
 * Animates a punching glove thrown past a grey wall at the enemy, who is launched away in a
 * spinning arc and then slides back into place. Animate recomputes every piece from t each frame.
 * The glove flies from 0.4 to 0.85 s, squashes on contact for 0.25 s, and the enemy's arc starts
 * at that contact.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    public class PunchingGloveArt : CardArtAnimation
    {
        private static readonly Vector2 Left = new Vector2(0.18f, 0.3f), Right = new Vector2(0.7f, 0.3f);
        private static readonly Color Wall = new Color(0.45f, 0.45f, 0.5f);

        private const float PlayerSize = 0.22f;
        private const float Throw = 0.4f, Flight = 0.45f;
        private const float Fly = 0.9f;

        private Image _left, _right, _wall, _glove;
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
            PlaceBox(_wall, new Vector2(0.44f, 0.35f), new Vector2(0.06f, 0.5f));

            // The glove flies at the enemy.
            var flyStart = 0.85f;
            var fly = Phase(t, Throw, Flight);
            if (fly > 0f && fly < 1f)
            {
                var to = Vector2.Lerp(Shift(Left, new Vector2(0.15f, 0.04f)),
                                      Shift(Right, new Vector2(-0.14f, 0.04f)), fly);
                Place(_glove, to, 0.16f);
            }
            else if (t >= flyStart && t < flyStart + 0.25f)
            {
                // hit runs from 0 to 1 over 0.25 s. The size peaks at 1.3 times halfway while the
                // last argument drops to 0.
                var hit = (t - flyStart) / 0.25f;
                Place(_glove, Shift(Right, new Vector2(-0.14f, 0.04f)),
                      0.16f * (1f + 0.3f * Mathf.Sin(hit * Mathf.PI)), 0f, 1f - hit);
            }
            else Hide(_glove);

            var arc = Phase(t, flyStart, Fly);
            var back = Phase(t, Loop - Throw, Throw);
            var linear = Shift(Right, new Vector2(0.55f, 0.3f));
            // The enemy eases toward a point 0.55 right and 0.3 up, with an extra sine bump of up
            // to 0.15 at mid-arc.
            var curved = Vector2.Lerp(Right, linear, EaseOut(arc)) + new Vector2(0f, Mathf.Sin(arc * Mathf.PI) * 0.15f);
            // During the return (2.2 to 2.6 s) the last argument is back. Otherwise it drops from
            // 1 to 0 over 1.55 to 1.75 s and stays 0 until the return begins.
            Place(_right, Vector2.Lerp(curved, Right, back),
                  PlayerSize, -arc * 200f, back > 0f ? back : 1f - Phase(t, flyStart + Fly - 0.2f, 0.2f));

            // The shake lasts 0.08 s from contact.
            if (t > flyStart && t < flyStart + 0.08f) Shake(0.012f);
        }
    }
}
