/*
 * A shared zap window from ZapStart to ZapEnd drives the gun's buzz, the beam and the twinkles.
 * The tank's scale comes from a separate shrink window and a regrow window starting at Regrow. The
 * beam's width and alpha come from Random.Range on every frame, so they flicker. Two twinkles jump
 * to new hashed spots over the tank as their step counter advances.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>A ray gun buzzes a beam at a tank; it shrinks down and then springs back to its
    /// full size.</summary>
    public class ShrinkRayArt : CardArtAnimation
    {
        private static readonly Vector2 Gun = new(0.22f, 0.45f);
        private static readonly Vector2 Enemy = new(0.76f, 0.45f);
        private const float GunSize = 0.34f;
        private const float EnemySize = 0.38f;
        private const float Shrunk = 0.7f;
        private const float ZapStart = 0.4f;
        private const float ZapEnd = 1.3f;
        private const float Regrow = 2.2f;

        private Image _gun;
        private Image _beam;
        private Image _enemy;
        private Image[] _twinkles;

        protected override float Loop => 2.8f;

        protected override void Build()
        {
            _beam = Piece("beam");
            _enemy = Piece("player", EnemyColor);
            _gun = Piece("raygun");
            _twinkles = new[]
            {
                Piece("twinkle", new Color(Shrunk, 1f, 1f)),
                Piece("twinkle", new Color(Shrunk, 1f, 1f)),
            };
        }

        protected override void Animate(float t)
        {
            // The pattern is an exclusive range check; outside it buzz is 0 and the gun rests at
            // Gun.
            float buzz = t is > ZapStart and < ZapEnd ? 0.01f * Mathf.Sin(t * 60f) : 0f;
            Place(_gun, Shift(Gun, new Vector2(buzz, 0f)), GunSize);

            var shrink = EaseInOut(Phase(t, 0.55f, 0.9f));
            var grow = Spring(Phase(t, Regrow, 0.5f));
            // Multiplying by (1 - grow) lets the regrow cancel the shrink. With shrink 1 and grow
            // 0 the scale is 0.7, and as grow reaches 1 the weight drops to 0 and the scale
            // returns to 1.
            var scale = Mathf.Lerp(1f, Shrunk, shrink * (1f - grow));
            Place(_enemy, Enemy, EnemySize * scale);

            // The beam runs from the muzzle to the tank and never falls short of it.
            Vector2 muzzle = Shift(Gun, new Vector2(0.289f, 0.017f));
            if (t is > ZapStart and < ZapEnd)
            {
                // The beam is centred halfway between the muzzle and the tank's centre. Its length
                // is their horizontal gap scaled by Aspect, so it reaches the tank's centre.
                var length = (Enemy.x - muzzle.x) * Aspect;
                var mid = new Vector2((muzzle.x + Enemy.x) * 0.5f, muzzle.y);
                PlaceBox(_beam, mid, new Vector2(length, 0.12f * Random.Range(0.8f, 1.15f)), 0f,
                    Random.Range(0.75f, 1f));
            }
            else
            {
                Hide(_beam);
            }

            for (var i = 0; i < _twinkles.Length; i++)
            {
                if (t is > ZapStart and < ZapEnd)
                {
                    // The second twinkle runs half a step behind the first. step advances four
                    // times per unit of t, and each new step reseeds the Hash spot, which is
                    // scaled by EnemySize * 1.2.
                    var time = t * 4f + i * 0.5f;
                    var step = Mathf.FloorToInt(time);
                    Vector2 at = Shift(Enemy,
                        new Vector2(Hash(step * 3 + i) - 0.5f, Hash(step * 5 + i) - 0.5f) * EnemySize * 1.2f);
                    Place(_twinkles[i], at, 0.12f * Mathf.Sin((time - step) * Mathf.PI));
                }
                else
                {
                    Hide(_twinkles[i]);
                }
            }
        }
    }
}
