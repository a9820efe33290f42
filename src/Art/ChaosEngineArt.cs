/*
 * Loops two meshing gears under a pulsing glow while four cards, one for each colour in Rarities,
 * are thrown up from the big gear at staggered times into a fanned row. Gear draws one gear from a
 * centre, a radius and an angle. Animate calls it twice from one spin value, which keeps the pair
 * in step, and all the cards fade together at the end of the loop.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// The chaos engine. Two gears turn against each other, and cards in
    /// different rarity colours fly off the big one, one after another.
    /// </summary>
    public class ChaosEngineArt : CardArtAnimation
    {
        private static readonly Vector2 BigGear = new Vector2(0.42f, 0.32f);
        private static readonly Vector2 SmallGear = new Vector2(0.64f, 0.27f);
        private static readonly Color Purple = new Color(0.55f, 0.25f, 0.85f);
        /// <summary>
        /// Rarities is indexed by card number, so it needs at least Cards entries.
        /// </summary>
        private static readonly Color[] Rarities =
        {
            new Color(0.35f, 0.60f, 1.00f),
            new Color(1.00f, 0.40f, 0.75f),
            new Color(0.65f, 0.30f, 1.00f),
            new Color(1.00f, 0.75f, 0.20f),
        };
        private const int Teeth = 8;
        private const int Cards = 4;
        private const float Every = 0.55f;

        private Image _bigHub;
        private Image _smallHub;
        private readonly Image[] _bigTeeth = new Image[Teeth];
        private readonly Image[] _smallTeeth = new Image[Teeth];
        private readonly Image[] _cards = new Image[Cards];
        private Image _glow;

        protected override float Loop => 2.8f;

        protected override void Build()
        {
            _glow = Piece("orb", Purple);
            for (var t = 0; t < Teeth; t++)
            {
                _bigTeeth[t] = Piece("square", Purple);
                _smallTeeth[t] = Piece("square", Purple);
            }
            _bigHub = Piece("disc", Purple);
            _smallHub = Piece("disc", Purple);
            for (var c = 0; c < Cards; c++)
                _cards[c] = Piece("card", Rarities[c]);
        }

        /// <summary>
        /// Sizes the hub to the gear's diameter and sets each tooth on the rim, 360 / teeth.Length
        /// degrees apart (45 for eight teeth). Each tooth is rotated to its own angle. Horizontal
        /// offsets and widths are divided by Aspect, and vertical ones are not.
        /// </summary>
        private void Gear(Vector2 center, float radius, float angle, Image hub, Image[] teeth)
        {
            Place(hub, center, radius * 2f, 0f, 1f, 1f, 1f);
            for (var t = 0; t < teeth.Length; t++)
            {
                var a = angle + t * 360f / teeth.Length;
                var dir = new Vector2(Mathf.Cos(a * Mathf.Deg2Rad), Mathf.Sin(a * Mathf.Deg2Rad));
                var at = center + new Vector2(dir.x * radius / Aspect, dir.y * radius);
                PlaceBox(teeth[t], at, new Vector2(radius * 0.45f / Aspect, radius * 0.45f), a, 1f);
            }
        }

        protected override void Animate(float t)
        {
            var spin = t * 120f;
            // Pulses between 0 and 1, which moves the glow's alpha between 0.15 and 0.25.
            var flash = 0.5f + 0.5f * Mathf.Sin(t * 8f);
            Place(_glow, (BigGear + SmallGear) / 2f, 0.6f, 0f, 0.15f + 0.1f * flash, 1f, 1f);

            // The spin advances 120 degrees a second. The small gear turns 1.5 times as fast,
            // which matches the radius ratio 0.12 / 0.08.
            Gear(BigGear, 0.12f, spin, _bigHub, _bigTeeth);
            // The small one turns the other way and faster, like a real pair.
            Gear(SmallGear, 0.08f, -spin * 1.5f + 22f, _smallHub, _smallTeeth);

            for (var c = 0; c < Cards; c++)
            {
                // Launches are 0.55 seconds apart from 0.2, at 0.2, 0.75, 1.3 and 1.85, and each
                // flight takes 0.5 seconds. A card stays hidden until its launch.
                var p = CardArtAnimation.Phase(t, 0.2f + c * Every, 0.5f);
                if (p <= 0f)
                {
                    CardArtAnimation.Hide(_cards[c]);
                    continue;
                }
                var from = BigGear + new Vector2(0.06f, 0.05f);
                // Targets sit in a row at x 0.2, 0.4, 0.6 and 0.8. The sine term lifts the path by
                // up to 0.08 halfway through the flight.
                var to = new Vector2(0.20f + c * 0.20f, 0.78f);
                var pos = Vector2.Lerp(from, to, CardArtAnimation.EaseOut(p))
                    + new Vector2(0f, 0.08f * Mathf.Sin(p * Mathf.PI));
                // Each card spins as it flies up, fans out, and fades at the end of the loop.
                var alpha = 1f - CardArtAnimation.Phase(t, Loop - 0.3f, 0.3f);
                // Each card starts a full turn off and settles at (c - 1.5) * 12 degrees, so the
                // row ends fanned at -18, -6, 6 and 18.
                var turn = (c - (Cards - 1) / 2f) * 12f * p + (1f - p) * 360f;
                Place(_cards[c], pos, 0.16f * CardArtAnimation.Spring(p), turn, alpha, 1f, 1f);
            }
        }
    }
}
