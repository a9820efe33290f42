/*
 * Draws a white shot from the player that passes through the enemy, leaving a red slash. Blood
 * drops fall from the slash and fade one after another. The shot runs from 0.15 to 0.65 s, the
 * slash appears at 0.46 s, and the drops begin 0.1 s later. The slash fades out during the last
 * 0.3 s of the 2 s loop.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// The shot slices through the enemy, leaving a cut that drips blood.
    /// </summary>
    public class RazorSharpArt : CardArtAnimation
    {
        private static readonly Color Blood = new Color(0.8f, 0.05f, 0.1f);
        private static readonly Vector2 Me = new Vector2(0.2f, 0.3f);
        private static readonly Vector2 Enemy = new Vector2(0.72f, 0.3f);

        private const float Flight = 0.5f;

        private readonly Image[] _drops = new Image[4];
        private Image _me, _enemy, _bullet, _slash;
        protected override float Loop => 2f;

        protected override void Build()
        {
            _me = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            _slash = Piece("slash", Blood);
            for (var i = 0; i < _drops.Length; i++) _drops[i] = Piece("disc", Blood);
            _bullet = Piece("bullet", Color.white);
        }

        protected override void Animate(float t)
        {
            Place(_me, Me, 0.24f);
            Place(_enemy, Enemy, 0.24f);

            // The shot leaves.
            var shot = Phase(t, 0.15f, 0.5f);
            if (shot > 0f && shot < 1f)
            {
                var from = Shift(Me, new Vector2(0.1f, 0.06f));
                // The end point lies 0.4 beyond the enemy, so the bullet passes through instead of
                // stopping.
                var to = Shift(Enemy, new Vector2(0.4f, 0.17f));
                Place(_bullet, Vector2.Lerp(from, to, shot), 0.06f);
            }
            else Hide(_bullet);

            // The slash, then the blood that drips from it.
            var cut = 0.46f;
            var slash = Phase(t, cut, 0.12f);
            var fade = 1f - Phase(t, Loop - 0.3f, 0.3f);
            // Once drawn, the slash stays until the loop ends, and its last argument follows fade
            // from 1.7 to 2 s.
            if (slash > 0f)
                Place(_slash, Shift(Enemy, new Vector2(0f, 0.1f)), 0.12f * slash,
                      -15f, fade);
            else Hide(_slash);

            for (var i = 0; i < _drops.Length; i++)
            {
                // Drops start at 0.56 s, 0.15 s apart, and each lasts 0.6 s, so the last one runs
                // from 1.01 to 1.61 s.
                var k = Phase(t, cut + 0.1f + i * 0.15f, 0.6f);
                if (k <= 0f || k >= 1f) { Hide(_drops[i]); continue; }
                Place(_drops[i],
                    Shift(Enemy, new Vector2(-0.06f + i * 0.04f, 0.08f - 0.25f * k * k)),
                    0.025f, 0f, 1f - k);
            }
        }
    }
}
