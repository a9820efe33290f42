using UnityEngine;
using UnityEngine.UI;
using Vector2 = UnityEngine.Vector2;
using Mathf = UnityEngine.Mathf;
using Color = UnityEngine.Color;
using Image = UnityEngine.UI.Image;

namespace LanroRex.Art
{
    /// <summary>
    /// Recycler: a bullet hits the enemy, then a round flies back in an arc
    /// into the magazine above the player.
    /// </summary>
    public class RecyclerArt : CardArtAnimation
    {
        private static readonly Color Green = new Color(0.35f, 0.85f, 0.4f);
        private static readonly Vector2 Me = new Vector2(0.22f, 0.3f);
        private static readonly Vector2 Enemy = new Vector2(0.78f, 0.3f);
        private static readonly Vector2 Mag = new Vector2(0.22f, 0.62f);

        private const float Fly = 0.45f;
        private const float Back = 0.7f;

        private Image _me, _enemy, _bullet, _round, _mag, _twinkle;

        protected override float Loop { get { return 2.0f; } }

        protected override void Build()
        {
            _mag = Piece("magazine");
            _me = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            _bullet = Piece("bullet", PlayerColor);
            _round = Piece("round");
            _twinkle = Piece("twinkle", Green);
        }

        protected override void Animate(float t)
        {
            Place(_me, Me, 0.26f);
            PlaceBox(_mag, Mag, new Vector2(0.09f, 0.2f), 0f, 1f);

            // Out to the enemy.
            Vector2 land = Shift(Enemy, new Vector2(-0.1f, 0.02f));
            // This uses t / Fly directly, so the bullet exists from 0 to 0.45 only.
            if (t < Fly)
                Place(_bullet, Vector2.Lerp(Shift(Me, new Vector2(0.12f, 0.02f)), land, t / Fly), 0.08f);
            else Hide(_bullet);

            // The hit rocks the enemy; then it settles.
            float rock = Phase(t, Fly, 0.1f) * (1f - Phase(t, 0.55f, 0.25f));
            Place(_enemy, Shift(Enemy, new Vector2(0.03f * rock, 0f)), 0.26f, -10f * rock);

            // Back, in an arc, and up into the magazine twinkling home.
            float back = Phase(t, Fly + 0.05f, Back);
            if (back > 0f && back < 1f)
            {
                // The return runs from 0.5 to 1.2. Its arc peaks 0.3 above the straight line
                // halfway.
                Vector2 p = Vector2.Lerp(land, Mag, back) + Vector2.up * Mathf.Sin(back * Mathf.PI) * 0.3f;
                // The round spins 540°, one and a half turns, on its way back.
                Place(_round, p, 0.14f * 0.5f, back * 540f);
                Place(_twinkle, p, 0.09f * (1f + 0.3f * Mathf.Sin(t * 30f)), t * 200f, 0.8f);
            }
            else
            {
                Hide(_round); Hide(_twinkle);
            }

            // A small shake as the round lands in the magazine.
            if (t > 1.2f && t < 1.28f) Shake(0.006f);
        }
    }
}
