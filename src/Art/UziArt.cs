using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Uzi: a small gun hoses a stream of tiny, fast bullets at an enemy, who jitters under the hail,
    /// then a short pause before the next burst.
    /// </summary>
    public class UziArt : CardArtAnimation
    {
        private static readonly Vector2 Me = new Vector2(0.18f, 0.4f);
        private static readonly Vector2 Enemy = new Vector2(0.8f, 0.4f);
        private static readonly Color Hot = new Color(1f, 0.9f, 0.4f);

        private const int Bullets = 5;
        private const float Every = 0.06f;
        private const float Travel = 0.2f;
        private const float Burst = 1.2f;

        private readonly Image[] _bullets = new Image[Bullets];
        private Image _player, _enemy, _gun, _flash;

        protected override float Loop => 1.8f;

        protected override void Build()
        {
            _enemy = Piece("player", EnemyColor);
            _player = Piece("player", PlayerColor);
            _gun = Piece("uzi");
            _flash = Piece("spark", Hot);
            for (int i = 0; i < Bullets; i++) _bullets[i] = Piece("bullet", Hot);
        }

        protected override void Animate(float t)
        {
            // The gun kicks with every shot of the burst.
            float since = t < Burst ? t % Every : 99f;
            float kick = Mathf.Max(0f, 1f - since / Every);
            Place(_player, Me, 0.2f);
            Place(_gun, Shift(Me, new Vector2(0.1f - 0.01f * kick, 0.01f)), 0.09f, 6f * kick);
            Vector2 muzzle = Shift(Me, new Vector2(0.17f, 0.02f));
            if (since < 0.03f) Place(_flash, muzzle, 0.06f, t * 1500f);
            else Hide(_flash);

            int fired = Mathf.FloorToInt(t / Every);
            bool hit = false;
            for (int i = 0; i < Bullets; i++)
            {
                // Slot i holds the shot fired i intervals ago; none is fired after the burst.
                int shot = fired - i;
                float along = (t - shot * Every) / Travel;
                if (shot < 0 || shot * Every >= Burst || along >= 1f) { Hide(_bullets[i]); continue; }
                hit |= along > 0.8f;
                Vector2 target = Enemy + new Vector2(-0.04f, (Hash(shot) - 0.5f) * 0.06f);
                Place(_bullets[i], Vector2.Lerp(muzzle, target, along), 0.02f, 0f, 1f, 2f, 1f);
            }
            Place(_enemy, Enemy + new Vector2(hit ? 0.006f * Mathf.Sin(t * 90f) : 0f, 0f), 0.2f);
        }
    }
}
