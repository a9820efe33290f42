using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Cluster Bang: a grenade drops between two enemies and goes off. Both enemies flash, shake
    /// and get stars circling above them.
    /// </summary>
    public class ClusterBangArt : CardArtAnimation
    {
        private const float Drop = 0.6f;
        private const float Bang = 0.45f;

        private static readonly Color Yellow = new Color(1f, 0.85f, 0.2f);
        private static readonly Vector2 Land = new Vector2(0.5f, 0.24f);

        // The enemies stand either side of where the grenade lands.
        private static readonly Vector2[] Enemies = { new Vector2(0.18f, 0.28f), new Vector2(0.82f, 0.28f) };

        private readonly Image[] _enemies = new Image[2];
        private readonly Image[] _stars = new Image[4];
        private Image _flash;
        private Image _ring;
        private Image _grenade;

        protected override float Loop => 2.4f;

        protected override void Build()
        {
            _flash = Piece("orb", Color.white);
            _ring = Piece("orb", Yellow);
            for (int i = 0; i < _enemies.Length; i++)
                _enemies[i] = Piece("player", EnemyColor);
            _grenade = Piece("clusterbang");
            for (int i = 0; i < _stars.Length; i++)
                _stars[i] = Piece("twinkle", Yellow);
        }

        protected override void Animate(float t)
        {
            // Fade runs over the last 0.3 s of the 2.4 s loop, and only the stars use it.
            float fade = 1f - Phase(t, Loop - 0.3f, 0.3f);

            // The grenade drops to its spot, and hides the moment it lands.
            float drop = Phase(t, 0, Drop);
            if (drop < 1f)
                Place(_grenade, Vector2.Lerp(new Vector2(0.5f, 1.15f), Land, drop * drop), 0.2f, drop * 300f);
            else
                Hide(_grenade);

            // The blast: flash, ring and screen shake together.
            float blast = Phase(t, Drop, Bang);

            if (blast > 0f && blast < 1f)
            {
                // The flash fades with the square of what is left, faster than the ring's straight
                // fade.
                Place(_flash, Land, 0.15f + 0.9f * Mathf.Sqrt(blast), 0f, 0.95f * (1f - blast) * (1f - blast));
                Place(_ring, Land, 0.10f + 1.1f * Mathf.Sqrt(blast), 0f, 0.8f * (1f - blast));
            }
            else
            {
                Hide(_flash);
                Hide(_ring);
            }

            // The shake covers only the first 0.1 s of the 0.45 s blast.
            if (t > Drop && t < 0.70f)
                Shake(0.025f);

            // While the grenade is falling the enemies hold still; after the bang both flash pale,
            // wobble and get stars circling above them.
            bool dazed = t > 0.65f;

            for (int e = 0; e < _enemies.Length; e++)
            {
                float shake = dazed ? Mathf.Sin(t * 9f + e) * 14f : 0f;
                // The pale tint starts at 35% white and eases back to the enemy colour by 1.6 s.
                Tint(_enemies[e], dazed ? Color.Lerp(EnemyColor, Color.white, 0.35f * (1f - Phase(t, Drop, 1f))) : EnemyColor);
                Place(_enemies[e], Enemies[e], 0.24f, shake);

                // Two stars apiece, circling above the enemy.
                for (int s = 0; s < 2; s++)
                {
                    // Two stars per enemy, so _stars must hold twice as many entries as _enemies.
                    Image star = _stars[e * 2 + s];
                    if (!dazed) { Hide(star); continue; }

                    // Adding s times PI puts each pair on opposite sides, and adding e keeps the
                    // two enemies out of step.
                    float round = t * 5.0f + s * Mathf.PI + e;
                    Place(star, Shift(Enemies[e], new Vector2(Mathf.Cos(round) * 0.1f, 0.18f + Mathf.Sin(round) * 0.03f)), 0.06f, round * 60f, fade);
                }
            }
        }
    }
}
