/*
 * Plays a 3.3-long loop: six shots 0.35 apart from t = 0, the last at 1.75, then after 2.1 the gun
 * twirls a full turn and the spent rounds reappear in a row. Animate counts fired and landed
 * bullets from t, and these counts link the pieces: landed sets how far the enemy is pushed, while
 * fired and twirl decide which rounds show. Setting since to 99 after Emptied switches off the
 * recoil, the flash, the shake and the enemy's extra sway all at once.
 */
using UnityEngine;
using UnityEngine.UI;
using Vector2 = UnityEngine.Vector2;
using Image = UnityEngine.UI.Image;
using Mathf = UnityEngine.Mathf;
using Color = UnityEngine.Color;

namespace LanroRex.Art
{
    /// <summary>
    /// Revolver: six shots in quick succession, each pushing the enemy back,
    /// then the emptied gun twirls and the rounds come back one by one.
    /// </summary>
    public class RevolverArt : CardArtAnimation
    {
        private const int Shots = 6;
        private const float Every = 0.35f;
        private const float Travel = 0.16f;
        private const float Twirl = 0.9f;
        private const float Push = 0.025f;

        private readonly Image[] _bullets = new Image[Shots];
        private readonly Image[] _rounds = new Image[Shots];

        private static readonly Vector2 Me = new Vector2(0.2f, 0.45f);
        private static readonly Vector2 Enemy = new Vector2(0.76f, 0.47f);

        private Image _player, _gun, _flash, _enemy;

        static float Emptied { get { return 2.1f; } }

        protected override float Loop { get { return Emptied + Twirl + 0.3f; } }

        protected override void Build()
        {
            _enemy = Piece("player", EnemyColor);
            _player = Piece("player", PlayerColor);
            _gun = Piece("revolver");
            _flash = Piece("spark", new Color(1f, 0.85f, 0.35f));
            for (int i = 0; i < Shots; i++)
            {
                _bullets[i] = Piece("bullet", new Color(1f, 0.9f, 0.4f));
                _rounds[i] = Piece("round");
            }
        }

        protected override void Animate(float t)
        {
            // For example, t = 0.4 gives fired = floor(1.14) + 1 = 2.
            int fired = t < Emptied ? Mathf.FloorToInt(t / Every) + 1 : Shots;
            float since = t < Emptied ? t % Every : 99f;

            float recoil = 18f * Mathf.Max(0f, 1f - since / 0.18f);
            float twirl = EaseInOut(Phase(t, Emptied + 0.15f, Twirl * 0.7f));
            Place(_player, Me, 0.2f);
            Place(_gun, Me + new Vector2(0.1f, 0.02f), 0.13f, recoil + 360f * twirl);

            // Flash at the muzzle with each pull.
            Vector2 muzzle = Me + new Vector2(0.2f, 0.04f);
            if (since < 0.06f) { Place(_flash, muzzle + new Vector2(0.02f, 0f), 0.1f, t * 900f); Shake(0.012f); }
            else Hide(_flash);

            // Rounds out, onto the enemy.
            int landed = 0;
            for (int i = 0; i < Shots; i++)
            {
                float age = t - i * Every;
                float along = age / Travel;
                if (along >= 1f) landed++;
                if (along < 0f || along >= 1f) { Hide(_bullets[i]); continue; }
                // Each target is 0.025 further right than the one before, to match where earlier
                // hits have pushed the enemy.
                Vector2 target = Enemy + new Vector2(Push * i - 0.04f, 0f);
                Place(_bullets[i], Vector2.Lerp(muzzle, target, along), 0.025f * 2, 0f, 1f, 1.8f, 1f);
            }

            // It is pushed back with each hit, then returns after the twirl.
            float rock = 1f - EaseInOut(Phase(t, Emptied + 0.2f, Twirl));
            float wind = landed > 0 && since >= Travel && since < 0.26f ? 0.01f : 0f;
            // After all six hits the enemy sits 0.15 to the right, and rock eases it back to 0
            // between 2.3 and 3.2; wind adds 0.01 for the 0.1 after each bullet arrives.
            Place(_enemy, Enemy + new Vector2((Push * landed + wind) * rock, 0f), 0.2f);

            for (int i = 0; i < Shots; i++)
            {
                // Round i shows before its shot is fired and again once twirl passes (i + 1) / 6,
                // so at twirl 0.5 rounds 0 to 2 are back.
                if (i >= fired || twirl >= (i + 1f) / Shots)
                    Place(_rounds[i], new Vector2(0.14f + 0.055f * i, Travel), 0.08f);
                else Hide(_rounds[i]);
            }
        }
    }
}
