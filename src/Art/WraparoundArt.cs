using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Wraparound: a shot flies off the right edge, comes back in from the left edge and hits the
    /// enemy standing behind the shooter.
    /// </summary>
    public class WraparoundArt : CardArtAnimation
    {
        private static readonly Vector2 Me = new Vector2(0.62f, 0.42f);
        private static readonly Vector2 Enemy = new Vector2(0.2f, 0.42f);
        private static readonly Color Portal = new Color(0.6f, 0.9f, 1f);

        private const float FireAt = 0.25f;
        private const float Speed = 1.4f;

        private Image _player, _enemy, _gun, _bullet, _out, _in, _spark;

        protected override float Loop => 2.4f;

        protected override void Build()
        {
            _enemy = Piece("player", EnemyColor);
            _player = Piece("player", PlayerColor);
            _gun = Piece("pistol");
            _bullet = Piece("bullet", PlayerColor);
            _out = Piece("ring", Portal);
            _in = Piece("ring", Portal);
            _spark = Piece("spark", Portal);
        }

        protected override void Animate(float t)
        {
            Vector2 muzzle = Me + new Vector2(0.09f, 0.01f);
            Place(_player, Me, 0.2f);
            Place(_gun, Me + new Vector2(0.07f, 0f), 0.07f);

            // s runs on past the right edge; from 1.2 on it is shown 1.2 further left, coming in at -0.05.
            float s = muzzle.x + (t - FireAt) * Speed;
            float hitAt = FireAt + (1.2f + Enemy.x - 0.04f - muzzle.x) / Speed;
            bool flying = t >= FireAt && t < hitAt;
            if (flying && s < 1.05f) Place(_bullet, new Vector2(s, muzzle.y), 0.05f, 0f, 1f, 1.8f, 1f);
            else if (flying && s > 1.15f) Place(_bullet, new Vector2(s - 1.2f, muzzle.y), 0.05f, 0f, 1f, 1.8f, 1f);
            else Hide(_bullet);
            Ripple(_out, t, FireAt + (1f - muzzle.x) / Speed, 0.97f);
            Ripple(_in, t, FireAt + (1.2f - muzzle.x) / Speed, 0.03f);

            // The enemy is knocked back by the hit and settles again.
            float knock = t >= hitAt ? Mathf.Exp(-5f * (t - hitAt)) : 0f;
            Place(_enemy, Enemy - new Vector2(0.05f * knock, 0f), 0.2f, 12f * knock);
            float spark = Phase(t, hitAt, 0.25f);
            if (spark > 0f && spark < 1f) Place(_spark, Enemy + new Vector2(0.04f, 0.01f), 0.12f * (1f - spark), spark * 200f);
            else Hide(_spark);
        }

        // A thin ring at the edge where the bullet crosses, swelling and fading out.
        private void Ripple(Image ring, float t, float at, float x)
        {
            float k = Phase(t, at - 0.1f, 0.5f);
            if (k > 0f && k < 1f) Place(ring, new Vector2(x, 0.43f), 0.1f + 0.15f * k, 0f, 1f - k, 0.5f, 1f);
            else Hide(ring);
        }
    }
}
