/*
 * Animates a coin taken from the enemy. A card eases down to 0.22 above the enemy in 0.5 s, a coin
 * arcs from the card to just above the player over 0.6 s, and the player swells briefly on
 * arrival.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// A gold card settles above the enemy; then a coin flips across to the
    /// player, who swells briefly as it lands.
    /// </summary>
    public class TaxCollectorArt : CardArtAnimation
    {
        private const float Grab = 0.5f;
        private const float Fly = 0.6f;
        private static readonly Color Gold = new Color(1f, 0.82f, 0.3f);
        private static readonly Vector2 Me = new Vector2(0.28f, 0.30f);
        private static readonly Vector2 Enemy = new Vector2(0.72f, 0.30f);
        private Image _me;
        private Image _enemy;
        private Image _card;
        private Image _coin;

        protected override float Loop => 2.0f;

        protected override void Build()
        {
            _me = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            _card = Piece("card", Gold);
            _coin = Piece("coin_heads");
        }

        protected override void Animate(float t)
        {
            // One card drops in and settles above the enemy.
            float pick = Phase(t, 0f, Grab);
            Vector2 from = Shift(Enemy, new Vector2(0f, 0.55f));
            Vector2 at = Vector2.Lerp(from, Shift(Enemy, new Vector2(0f, 0.22f)), EaseOut(pick));
            Place(_card, at, 0.2f, 8f * Mathf.Sin(t * 6f), 1f - Phase(t, Loop - 0.4f, 0.3f), 1f, 1f);
            Place(_enemy, Enemy, 0.3f, 0f, 1f, 1f, 1f);

            float fly = Phase(t, Grab, Fly);
            if (fly > 0f && fly < 1f)
            {
                Vector2 a = at;
                Vector2 b = Shift(Me, new Vector2(0f, 0.08f));
                // The coin moves in a straight line plus a sin(pi * fly) lift of up to 0.25. Its x
                // scale follows |cos(18 fly)| floored at 0.15, so it flips but never vanishes
                // edge-on.
                Place(_coin, Vector2.Lerp(a, b, fly) + (Vector2.up * Mathf.Sin(fly * Mathf.PI) * 0.25f), 0.14f, 0f, 1f, Mathf.Max(0.15f, Mathf.Abs(Mathf.Cos(fly * 18f))), 1f);
            }
            else
            {
                Hide(_coin);
            }

            float land = Spring(Phase(t, Grab + Fly, 0.4f));
            // The swell is Spring of the 0.4 s landing phase scaled by 0.15. It is cancelled
            // during the last 0.3 s fade.
            Place(_me, Me, 0.3f * (1f + (0.15f * land * (1f - Phase(t, Loop - 0.3f, 0.3f)))), 0f, 1f, 1f, 1f);
        }
    }
}
