/*
 * Wind streaks scroll right to left at twice the loop rate while the player fires a bullet every
 * 0.12 s. Each shot brings a small recoil and a muzzle flash, and the enemy twitches when a bullet
 * arrives. All timing derives from t modulo Every or Loop, so the stream repeats without a seam.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Rapid fire: a steady stream of bullets while wind lines sweep past.
    /// </summary>
    public class QuickAsTheWindArt : CardArtAnimation
    {
        private static readonly Vector2 Me = new Vector2(0.2f, 0.42f);
        private static readonly Vector2 Enemy = new Vector2(0.8f, 0.42f);

        /// <summary>
        /// 8 bullets at 0.12 s each equal the 0.96 s loop, so bullet i always leaves at i * Every.
        /// </summary>
        private const int Bullets = 8;
        private const int Gusts = 7;
        private const float Every = 0.12f;
        private const float Travel = 0.22f;

        private readonly Image[] _bullets = new Image[Bullets];
        private readonly Image[] _gusts = new Image[Gusts];
        private Image _player, _enemy, _flash;
        protected override float Loop => 0.96f;

        protected override void Build()
        {
            for (var i = 0; i < Gusts; i++) _gusts[i] = Piece("square", new Color(0.75f, 0.9f, 1f));
            _enemy = Piece("player", EnemyColor);
            _player = Piece("player", PlayerColor);
            _flash = Piece("spark", new Color(0.8f, 0.95f, 1f));
            for (var i = 0; i < Bullets; i++) _bullets[i] = Piece("bullet", new Color(0.7f, 0.92f, 1f));
        }

        protected override void Animate(float t)
        {
            // Wind lines sweeping across, so the eye has something to chase.
            for (var i = 0; i < Gusts; i++)
            {
                // k cycles twice per loop. Hash(i) gives each gust its own offset, and x runs from
                // 1.1 down to -0.1.
                var k = (t / Loop * 2f + Hash(i)) % 1f;
                var y = 0.15f + 0.7f * Hash(i + 20);
                PlaceBox(_gusts[i], new Vector2(1.1f - k * 1.2f, y),
                         new Vector2(0.18f / Aspect, 0.008f), 0f, 0.5f * Mathf.Sin(k * Mathf.PI));
            }

            // Each shot nudges the shooter back and flashes at the muzzle.
            Place(_player, Me + new Vector2(0f - 0.006f * Mathf.Max(0f,
                1f - t % Every / 0.05f), 0f), 0.2f);
            var muzzle = Me + new Vector2(0.1f, 0.02f);
            if (t % Every < 0.035f)
                Place(_flash, muzzle + new Vector2(0.015f, 0f), 0.06f, t * 900f);
            else Hide(_flash);

            var hit = false;
            for (var i = 0; i < Bullets; i++)
            {
                // Adding Loop before the modulo keeps the age positive for bullets not yet fired
                // this loop. For i = 3 at t = 0.1 the age is (0.1 - 0.36 + 0.96) % 0.96 = 0.7.
                var age = (t - i * Every + Loop) % Loop;
                var p = age / Travel;
                if (p >= 1f)
                {
                    // The enemy counts as hit when any bullet arrived within the last 0.04 s, that
                    // is, with an age from 0.22 to 0.26.
                    hit |= age < 0.26f;
                    Hide(_bullets[i]);
                }
                else Place(_bullets[i], Vector2.Lerp(muzzle, Enemy - new Vector2(0.07f, 0f), p), 0.025f, 0f, 1f, 2f);
            }

            Place(_enemy, Enemy + new Vector2(hit ? 0.008f : 0f, 0f), 0.2f, hit ? -4f : 0f);
        }
    }
}
