using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Cheap shot. One bullet hits the enemy, who is knocked back and shakes,
    /// while a gun and a cross appear above him.
    /// </summary>
    public class CheapShotArt : CardArtAnimation
    {
        private static readonly Vector2 From = new Vector2(0.08f, 0.32f);
        private static readonly Vector2 Enemy = new Vector2(0.68f, 0.30f);
        private static readonly Vector2 GunPos = new Vector2(0.68f, 0.68f);

        private Image _enemy;
        private Image _bullet;
        private Image _gun;
        private Image _cross;

        protected override float Loop => 2.6f;

        protected override void Build()
        {
            _enemy = Piece("player", CardArtAnimation.EnemyColor);
            _bullet = Piece("bullet", CardArtAnimation.PlayerColor);
            _gun = Piece("raygun", new Color(0.8f, 0.8f, 0.85f));
            _cross = Piece("cross");
        }

        protected override void Animate(float t)
        {
            var flying = CardArtAnimation.Phase(t, 0f, 0.35f);
            // The bullet is shown from 0 s and hidden once it arrives at 0.35 s.
            if (flying < 1f)
                Place(_bullet,
                    Vector2.Lerp(From, Shift(Enemy, new Vector2(-0.12f, 0f)), flying),
                    0.1f, 0f, 1f, 1f, 1f);
            else CardArtAnimation.Hide(_bullet);

            // The hit runs from the bullet's arrival at 0.35 s for 0.15 s.
            var hit = CardArtAnimation.Phase(t, 0.35f, 0.15f);
            // Rises from 0.45 s to 0.65 s and falls from 2.2 s to 2.5 s, just before the 2.6 s
            // loop wraps. The gun, the cross and the shake all scale with it.
            var progress = CardArtAnimation.Phase(t, 0.45f, 0.2f) * (1f - CardArtAnimation.Phase(t, 2.2f, 0.3f));

            // The hit pushes him back and he shakes while the gun is shown.
            var shake = 0.008f * progress * Mathf.Sin(t * 50f);
            // Pushed back up to 0.04 at the middle of the hit, then back to rest when the hit
            // ends.
            Place(_enemy, Shift(Enemy, new Vector2(0.04f * Mathf.Sin(hit * Mathf.PI) + shake, 0f)),
                0.28f, 0f, 1f, 1f, 1f);

            // The gun grows in above him.
            var ease = CardArtAnimation.EaseInOut(CardArtAnimation.Phase(t, 0.45f, 0.2f));
            Place(_gun, GunPos, 0.22f * ease, -10f, progress, 1f, 1f);

            // The cross shrinks onto the gun and stays there.
            var down = CardArtAnimation.EaseInOut(CardArtAnimation.Phase(t, 0.7f, 0.15f));
            // Shrinks from 1.4 to 1.0 of 0.30 (0.42 to 0.30) between 0.7 s and 0.85 s.
            Place(_cross, GunPos, 0.30f * (1.4f - 0.4f * down), 0f, down * progress, 1f, 1f);
        }
    }
}
