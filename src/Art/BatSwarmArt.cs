/*
 * Draws a looping scene in which a swarm of bat sprites travels in an arc from the vampire's spot
 * to the enemy, after which blood drops stream back while the vampire grows and the enemy shrinks
 * and pales. Build creates every image once. Animate is then handed the loop time and places,
 * tints or hides each piece from that time alone, keeping no state between frames beyond the
 * images themselves. The timing constants chain together: the swarm flies from LaunchAt to Arrive,
 * the swelling and the drain run from Arrive to DrainTo, and everything fades from Fade to the end
 * of the loop.
 */
using LanroRex.Cards;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// A swarm of bats flies from the vampire to the enemy, and blood
    /// flows back from the enemy to the vampire, which swells as the
    /// enemy pales and shrinks.
    /// </summary>
    public class BatSwarmArt : CardArtAnimation
    {
        private const int Bats = 10;
        private const int Drops = 5;
        private const float PlayerSize = 0.22f;
        private const float Swarm = 0.16f;

        /// <summary>
        /// Times are in seconds within the 3.2 second loop. DrainTo equals Arrive plus the 1.6
        /// second pulse span used below, so the swelling and the drops end together.
        /// </summary>
        private const float LaunchAt = 0.30f;
        private const float Arrive = 0.90f;
        private const float DrainTo = 2.50f;
        private const float Fade = 2.70f;

        protected override float Loop => 3.2f;

        private static readonly Vector2 Vampire = new Vector2(0.2f, 0.32f);
        private static readonly Vector2 Enemy = new Vector2(0.78f, 0.42f);
        private static readonly Color Blood = new Color(0.80f, 0.05f, 0.12f);
        private static readonly Color Pale = new Color(0.75f, 0.78f, 0.85f);
        private static readonly Color BatTint = new Color(0.85f, 0.75f, 0.9f);

        private Image _vampire, _enemy;
        private Image[] _drops, _glows, _bats;

        protected override void Build()
        {
            _enemy = Piece("player", EnemyColor);
            _vampire = Piece("player", PlayerColor);

            _drops = new Image[Drops];
            for (int i = 0; i < _drops.Length; i++)
                _drops[i] = Piece("orb", Blood);

            _glows = new Image[Bats];
            _bats = new Image[Bats];
            for (int i = 0; i < _bats.Length; i++)
            {
                _glows[i] = Piece("orb", new Color(1f, 0.1f, 0.15f));
                _bats[i] = Piece("bat", BatTint);
            }
        }

        protected override void Animate(float t)
        {
            // This is the opacity for both players and the swarm. It falls from 1 to 0 over the
            // last half second, from 2.7 to 3.2.
            float alive = 1f - Phase(t, Fade, Loop - Fade);
            float pulse = Phase(t, Arrive, 1.6f);

            Place(_vampire, Vampire, PlayerSize * (1f + 0.15f * pulse), 0f, alive);
            Tint(_enemy, Color.Lerp(EnemyColor, Pale, pulse));
            Place(_enemy, Enemy, PlayerSize * (1f - 0.25f * pulse), 0f, alive);

            // The swarm, from the vampire to the enemy
            float g = EaseInOut(Phase(t, LaunchAt, Arrive - LaunchAt));
            // The arc lifts the swarm's centre by 0.12 times sin(pi·g), which is zero at both ends
            // and 0.12 halfway across.
            Vector2 center = Vector2.Lerp(Vampire, Enemy, g)
                             + new Vector2(0f, 0.12f * Mathf.Sin(g * Mathf.PI));
            // The swarm starts at a fifth of its full radius and reaches the full 0.16 once 0.8 of
            // the 0.25 second span has passed, at t = 0.5.
            float spread = Swarm * Mathf.Min(1f, Phase(t, LaunchAt, 0.25f) + 0.2f);

            for (int i = 0; i < Bats; i++)
            {
                if (t < LaunchAt)
                {
                    Hide(_glows[i]);
                    Hide(_bats[i]);
                    continue;
                }

                float seed = t * 2f;
                // Each bat reads its own noise row through i, with time as the other coordinate,
                // so the bats wander independently. Centred noise scaled by 2.6 can exceed length
                // 1, and the clamp keeps every bat within spread of the centre.
                var drift = new Vector2(
                    Mathf.PerlinNoise(seed, i * 7.13f) - 0.5f,
                    Mathf.PerlinNoise(i * 3.71f + 50f, seed) - 0.5f) * 2.6f;
                drift = Vector2.ClampMagnitude(drift, 1f);

                Vector2 at = Shift(center, drift * spread);
                // The flap value swings between 0.35 and 1. The per-bat offset of i·1.7 puts the
                // wingbeats out of step.
                float flap = 0.35f + 0.65f * Mathf.Abs(Mathf.Sin(t * 14f + i * 1.7f));
                Place(_glows[i], at, 0.09f, 0f, 0.5f * alive);
                Place(_bats[i], at, 0.06f, 0f, alive, 1f, flap);
            }

            // Blood falling back onto the vampire
            for (int i = 0; i < Drops; i++)
            {
                // Drops start 0.1 seconds apart (0.5 / Drops) after the swarm arrives. For
                // example, drop 2 at t = 1.5 gets t0 = 0.4.
                float t0 = t - Arrive - i * 0.5f / Drops;
                if (t0 < 0f || t > DrainTo)
                {
                    Hide(_drops[i]);
                    continue;
                }

                // Each drop repeats a 0.5 second trip. For t0 = 0.4, r = 0.8, and squaring r makes
                // the drop leave the enemy slowly and speed up toward the vampire.
                float r = (t0 % 0.5f) / 0.5f;
                Vector2 at = Vector2.Lerp(Enemy, Vampire, r * r)
                             + new Vector2(0f, Mathf.Sin(r * Mathf.PI) * 0.1f);
                Place(_drops[i], at, Mathf.Lerp(0.05f, 0.025f, r), 0f, alive);
            }
        }
    }
}
