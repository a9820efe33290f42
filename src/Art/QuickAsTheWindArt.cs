/*
 * Loops a rapid-fire animation on a period of 0.96, which equals eight bullets times the 0.12
 * spacing, so the stream repeats seamlessly. Build creates every piece once and stores it in the
 * fields that Animate relies on. Animate, given the loop time t, repositions or hides each piece
 * from t alone and carries no state between frames. The enemy's flinch is worked out from the same
 * bullet ages that place the bullets.
 */
using UnityEngine;
using UnityEngine.UI;
using Vector2 = UnityEngine.Vector2;
using Image = UnityEngine.UI.Image;
using Color = UnityEngine.Color;

namespace LanroRex.Art
{
    /// <summary>
    /// Quick as the Wind: gusts sweep the stage while a rapid stream of
    /// bullets flies at the enemy, which flinches as they reach it.
    /// </summary>
    public class QuickAsTheWindArt : CardArtAnimation
    {
        private const int Bullets = 8;
        private const int Gusts = 7;
        private const float Every = 0.12f;
        private const float Travel = 0.22f;

        private static readonly Vector2 Me = new Vector2(0.2f, 0.42f);
        private static readonly Vector2 Enemy = new Vector2(0.8f, 0.42f);

        private readonly Image[] _bullets = new Image[Bullets];
        private readonly Image[] _gusts = new Image[Gusts];

        private Image _player;
        private Image _enemy;
        private Image _flash;

        protected override float Loop { get { return 0.96f; } }

        protected override void Build()
        {
            for (int g = 0; g < Gusts; g++)
                _gusts[g] = Piece("square", new Color(0.75f, 0.9f, 1f));
            _enemy = Piece("player", EnemyColor);
            _player = Piece("player", PlayerColor);
            _flash = Piece("spark", new Color(0.8f, 0.95f, 1f));
            for (int i = 0; i < Bullets; i++)
                _bullets[i] = Piece("bullet", new Color(0.7f, 0.92f, 1f));
        }

        protected override void Animate(float t)
        {
            // Gusts drift across from right to left.
            for (int g = 0; g < Gusts; g++)
            {
                // Multiplying by 2 makes each gust cross the stage twice per loop; Hash(g) offsets
                // each gust so they do not move in step, and % 1f wraps the phase back to the
                // start.
                float phase = (t / Loop * 2f + Hash(g)) % 1f;
                float y = 0.15f + 0.7f * Hash(g + 20);
                // x falls from 1.1 to -0.1 as phase goes from 0 to 1, so gusts enter and leave
                // off-stage; the width is divided by Aspect, and the sine makes alpha peak at 0.5
                // mid-crossing.
                PlaceBox(_gusts[g], new Vector2(1.1f - 1.2f * phase, y),
                    new Vector2(0.18f / Aspect, 0.008f), 0f, 0.5f * Mathf.Sin(phase * Mathf.PI));
            }

            // The player braces each time a bullet leaves.
            Place(_player, Me + new Vector2(-0.006f * Mathf.Max(0f, 1f - (t % Every) / 0.05f), 0f),
                0.2f, 0f, 1f, 1f, 1f);

            Vector2 muzzle = Me + new Vector2(0.1f, 0.02f);
            // The flash shows only for the first 0.035 of each 0.12 firing interval.
            if (t % Every < 0.035f)
                Place(_flash, muzzle + new Vector2(0.015f, 0f), 0.06f, t * 900f, 1f, 1f, 1f);
            else
                Hide(_flash);

            bool glanced = false;
            for (int i = 0; i < Bullets; i++)
            {
                // Adding Loop before % keeps age non-negative, because C# % keeps the sign of a
                // negative left side. For example, t = 0.05 and i = 2 give (0.05 - 0.24 + 0.96) %
                // 0.96 = 0.77, so along is 3.5 and that bullet is hidden, while bullet 0 has age
                // 0.05 and along about 0.23.
                float age = (t - i * Every + Loop) % Loop;
                float along = age / Travel;
                if (along >= 1f)
                {
                    // Just arrived: the enemy flinches.
                    glanced |= age < Travel + 0.04f;
                    Hide(_bullets[i]);
                    continue;
                }
                Place(_bullets[i], Vector2.Lerp(muzzle, Enemy - new Vector2(0.07f, 0f), along),
                    0.025f, 0f, 1f, 2f, 1f);
            }

            // The enemy, flinching when a bullet reaches it.
            Place(_enemy, Enemy + new Vector2(glanced ? 0.008f : 0f, 0f), 0.2f,
                glanced ? -4f : 0f, 1f, 1f, 1f);
        }
    }
}
