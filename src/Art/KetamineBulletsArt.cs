/*
 * Loops bullets flying from the player to the opponent for the whole 3.2-second loop, with a timed
 * effect layered on top. soak is the effect's strength: it ramps up from Trip at 0.9 s and down
 * during the last 0.3 s of TripTime. It scales the colour wash, the opponent's sway and the halo
 * and orbs. When soak is 0, those pieces are hidden.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Bullets stream at the opponent; partway through, the scene washes with shifting
    /// colours, the opponent sways, and a rainbow halo with circling orbs hangs over them
    /// until the trip fades. Loops.
    /// </summary>
    public class KetamineBulletsArt : CardArtAnimation
    {
        private static readonly Vector2 Me = new Vector2(0.2f, 0.32f);
        private static readonly Vector2 Enemy = new Vector2(0.75f, 0.32f);
        private const float Trip = 0.9f;
        private const float TripTime = 1.8f;
        private Image _wash;
        private Image _me;
        private Image _enemy;
        private Image _halo;
        private readonly Image[] _shots = new Image[5];
        private readonly Image[] _orbs = new Image[4];

        protected override float Loop => Trip + TripTime + 0.5f;

        protected override void Build()
        {
            _wash = Piece("square", Color.white);
            _me = Piece("player", PlayerColor);
            _enemy = Piece("player", EnemyColor);
            for (var i = 0; i < _shots.Length; i++)
                _shots[i] = Piece("bullet", new Color(0.9f, 0.5f, 1f));
            _halo = Piece("ring", Color.white);
            for (var i = 0; i < _orbs.Length; i++) _orbs[i] = Piece("orb", Color.white);
        }

        protected override void Animate(float t)
        {
            // The fade-out starts at 0.9 + 1.8 − 0.3 = 2.4 s; the product is what both the show
            // checks below test.
            var soak = Phase(t, Trip, 0.2f) * (1f - Phase(t, Trip + TripTime - 0.3f, 0.3f));
            // the world swims: a slow colour wash and a tilt that sways
            if (soak > 0f)
            {
                var hue = Mathf.Repeat(t * 0.4f, 1f);
                // The wash tilts by 30% of sway, while the opponent uses the same expression at
                // full strength, so both tilt in step.
                var sway = soak * 8f * Mathf.Sin(t * 2.5f);
                // The box is 3 × 1.2, larger than the view, so it keeps covering the scene while
                // it tilts.
                PlaceBox(_wash, new Vector2(0.5f, 0.5f), new Vector2(3f, 1.2f), sway * 0.3f, 0.18f * soak);
                Tint(_wash, Color.HSVToRGB(hue, 0.8f, 1f));
            }
            else Hide(_wash);

            Place(_me, Me, 0.24f);
            Place(_enemy, Shift(Enemy, new Vector2(0.02f * Mathf.Sin(t * 3f) * soak, 0f)), 0.24f, soak * 8f * Mathf.Sin(t * 2.5f));

            // bullets stream across the whole loop
            for (var i = 0; i < _shots.Length; i++)
            {
                // The i / 5 offsets space the five bullets evenly along the path. At speed 2.2
                // each one crosses in about 0.45 s, then wraps back to the start.
                var p = Mathf.Repeat(t * 2.2f + (float)i / _shots.Length, 1f);
                Place(_shots[i], Vector2.Lerp(Shift(Me, new Vector2(0.1f, 0.02f)), Shift(Enemy, new Vector2(-0.1f, 0.02f)), p),
                      0.035f, 0f);
            }

            // the opponent's little halo while they are tripping
            if (soak > 0f)
            {
                var hue = Mathf.Repeat(t * 0.8f, 1f);
                Place(_halo, Shift(Enemy, new Vector2(0.01f * Mathf.Sin(t * 3f), 0.18f)), 0.07f, 12f * Mathf.Sin(t * 4f), 0.9f * soak, 3f);
                Tint(_halo, Color.HSVToRGB(hue, 0.7f, 1f));
                for (var i = 0; i < _orbs.Length; i++)
                {
                    // Each orb has its own speed, 1.5 + 0.4i, and starts a quarter turn after the
                    // one before. The 1.3 factor on the vertical term makes the loops wander
                    // instead of tracing a fixed ellipse.
                    var a = t * (1.5f + 0.4f * i) + i * Mathf.PI / 2f;
                    Place(_orbs[i], Shift(Enemy, new Vector2(Mathf.Cos(a) * 0.17f, Mathf.Sin(a * 1.3f) * 0.12f)),
                          0.06f, 0f, 0.8f * soak);
                    // Hue offsets of 0.25 spread the four orbs evenly around the colour wheel.
                    Tint(_orbs[i], Color.HSVToRGB(Mathf.Repeat(t * 0.5f + i * 0.25f, 1f), 0.6f, 1f));
                }
            }
            else
            {
                Hide(_halo);
                foreach (var o in _orbs) Hide(o);
            }
        }
    }
}
