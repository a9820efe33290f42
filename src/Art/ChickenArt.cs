/*
 * Runs a 3.4-second loop in which the player blocks, both enemies are swapped for wandering
 * chickens between 0.5 and 2.5 seconds, and one bullet strikes the first chicken. Each enemy has a
 * body, a chicken, a smoke puff and a row of feathers. Animate shows either the body or the
 * chicken, based on the shared chickening phase. ChickenAt alone gives a chicken's position, and
 * it is used for drawing, for aiming the bullet and for placing the impact, so all three agree.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Chicken. I block, and both enemies turn into chickens for a while in a
    /// burst of smoke and feathers. One bullet hits the first chicken before
    /// they change back.
    /// </summary>
    public class ChickenArt : CardArtAnimation
    {
        private static readonly Vector2 Me = new Vector2(0.30f, 0.32f);
        private static readonly Vector2[] Enemies = new Vector2[]
        {
            new Vector2(0.62f, 0.32f),
            new Vector2(0.84f, 0.32f),
        };
        private static readonly Color Feather = new Color(1f, 0.97f, 0.9f);
        private const int FeatherCount = 5;
        private const float BlockAt = 0.3f;
        private const float TurnAt = 0.5f;
        private const float ChickenTime = 2f;
        private const float ShotAt = 1.4f;
        private const float Flight = 0.2f;
        private const float Floor = 0.2f;

        private Image _ground;
        private Image _player;
        private Image _shield;
        private Image _ring;
        private Image _bullet;
        private Image _impact;
        private Image[] _enemies;
        private Image[] _chickens;
        private Image[] _puffs;
        /// <summary>
        /// Indexed as [enemy, feather], with FeatherCount feathers for each enemy.
        /// </summary>
        private Image[,] _feathers;

        protected override float Loop => 3.4f;

        protected override void Build()
        {
            _ground = Piece("ground");
            _ring = Piece("ring", global::LanroRex.Cards.Chicken.Magic);
            _enemies = new Image[Enemies.Length];
            _chickens = new Image[Enemies.Length];
            _puffs = new Image[Enemies.Length];
            _feathers = new Image[Enemies.Length, FeatherCount];
            for (var e = 0; e < Enemies.Length; e++)
            {
                _enemies[e] = Piece("player", CardArtAnimation.EnemyColor);
                _chickens[e] = Piece("chicken");
            }
            _bullet = Piece("bullet", CardArtAnimation.PlayerColor);
            _player = Piece("player", CardArtAnimation.PlayerColor);
            _shield = Piece("shield", Feather);
            for (var e = 0; e < Enemies.Length; e++)
            {
                _puffs[e] = Piece("smoke", Feather);
                for (var f = 0; f < FeatherCount; f++)
                    _feathers[e, f] = Piece("feather", Feather);
            }
            _impact = Piece("twinkle", Color.white);
        }

        /// <summary>
        /// Gives enemy e's chicken position at time t relative to its home spot: a sideways swing
        /// of up to 0.08 and a hop between -0.02 and 0.01. The two enemies swing at different rates
        /// (4.5 and 5.5), and the second is offset by 1.3, so they do not move in step.
        /// </summary>
        private Vector2 ChickenAt(int e, float t, out float facing)
        {
            // Each of them wanders and flaps on their own clock.
            var wander = (t - TurnAt) * (e == 0 ? 4.5f : 5.5f) + e * 1.3f;
            // Cos is the slope of the sine swing, so facing is 1 while the chicken moves right and
            // -1 while it moves left.
            facing = Mathf.Cos(wander) >= 0f ? 1f : -1f;
            var flap = Mathf.Abs(Mathf.Sin((t - TurnAt) * 16f + e)) * 0.03f;
            return Shift(Enemies[e], new Vector2(Mathf.Sin(wander) * 0.08f, flap - 0.02f));
        }

        protected override void Animate(float t)
        {
            PlaceBox(_ground, new Vector2(0.5f, Floor * 0.5f),
                new Vector2(Aspect * 1.1f, Floor), 0f, 1f);

            // I step forward while they are chickens.
            var forward = CardArtAnimation.Phase(t, TurnAt, 0.8f) * (1f - CardArtAnimation.Phase(t, TurnAt + ChickenTime, 0.4f));
            // forward rises over 0.8 seconds from TurnAt and falls over 0.4 seconds from 2.5, so
            // the player stands 0.12 further ahead while the enemies are chickens.
            var p = Shift(Me, new Vector2(0.12f * forward, 0f));
            Place(_player, p, 0.22f, 0f, 1f, 1f, 1f);

            // The block starts at BlockAt and also lasts BlockAt, 0.3 seconds.
            var block = CardArtAnimation.Phase(t, BlockAt, BlockAt);
            if (block > 0f && block < 1f)
                Place(_shield, p, 0.34f * CardArtAnimation.Spring(block), 0f,
                    1f - block, 1f, 1f);
            else CardArtAnimation.Hide(_shield);

            var hitLine = CardArtAnimation.Phase(t, BlockAt, 0.45f);
            // The ring grows as 1.3 * (1 - (1 - h)^2), fast at first and then slowing, while its
            // alpha fades from 0.8.
            if (hitLine > 0f && hitLine < 1f)
                Place(_ring, p, 1.3f * (1f - (1f - hitLine) * (1f - hitLine)), 0f,
                    0.8f * (1f - hitLine), 1f, 1f);
            else CardArtAnimation.Hide(_ring);

            var chickening = CardArtAnimation.Phase(t, TurnAt, ChickenTime);
            // True only strictly inside the chicken window, 0.5 to 2.5 seconds. Outside it, the
            // normal bodies are drawn.
            var becoming = chickening > 0f && chickening < 1f;

            // I shoot the first chicken, one bullet, a beat later.
            var shot = CardArtAnimation.Phase(t, ShotAt, Flight);
            // The shot runs from 1.4 to 1.6 and the hit from 1.6 to 1.85. Both fall inside the
            // chicken window, so the target is a chicken when it is struck.
            var hit = CardArtAnimation.Phase(t, ShotAt + Flight, 0.25f);

            for (var e = 0; e < Enemies.Length; e++)
            {
                if (becoming)
                {
                    // While changed, the enemy is drawn as a wandering chicken.
                    CardArtAnimation.Hide(_enemies[e]);
                    var pos = ChickenAt(e, t, out var facing);
                    // The first chicken is the one that is shot, so it flashes
                    // when the bullet lands.
                    var flashes = e == 0 && hit > 0f && hit < 1f;
                    CardArtAnimation.Tint(_chickens[e],
                        flashes ? Color.Lerp(Color.red, Color.white, hit) : Color.white);
                    Place(_chickens[e], pos, 0.18f,
                        -facing * Mathf.Sin((t - TurnAt) * 16f + e) * 10f, 1f, 1f, 1f);
                    // Set after Place, so the mirror by facing replaces any scale Place wrote. The
                    // tilt above is also multiplied by -facing.
                    _chickens[e].rectTransform.localScale = new Vector3(facing, 1f, 1f);
                }
                else
                {
                    CardArtAnimation.Hide(_chickens[e]);
                    Place(_enemies[e], Enemies[e], 0.22f, 0f, 1f, 1f, 1f);
                }

                // The smoke is a bang at the change and at the change back.
                var change = CardArtAnimation.Phase(t, TurnAt, 0.35f);
                var back = CardArtAnimation.Phase(t, TurnAt + ChickenTime, 0.35f);
                // The change puff wins while it runs (0.5 to 0.85). Otherwise the change-back
                // phase (2.5 to 2.85) drives the same image.
                var puff = change > 0f && change < 1f ? change : back;
                if (puff > 0f && puff < 1f)
                    Place(_puffs[e], Enemies[e], 0.28f * CardArtAnimation.Spring(puff), 0f,
                        0.8f * (1f - puff), 1f, 1f);
                else CardArtAnimation.Hide(_puffs[e]);

                // The feathers only go up when he changes; when he changes back
                // there is just the smoke.
                var feather = CardArtAnimation.Phase(t, TurnAt, 0.9f);
                for (var f = 0; f < FeatherCount; f++)
                {
                    if (feather <= 0f || feather >= 1f)
                    {
                        CardArtAnimation.Hide(_feathers[e, f]);
                        continue;
                    }
                    // They go up, fan out and come back down, and are gone well
                    // before he changes back.
                    var angle = (0.15f + 0.7f * f / (FeatherCount - 1f)) * Mathf.PI;
                    // Angles spread from 0.15π to 0.85π across the feathers. The -0.1 * feather²
                    // term pulls them back down, so the middle feather (0.5π) peaks 0.025 up at
                    // feather 0.5 and is back at its starting height at 1.
                    var offset = new Vector2(Mathf.Cos(angle) * 0.12f * feather,
                        Mathf.Sin(angle) * 0.1f * feather - 0.1f * feather * feather);
                    // Alpha drops to 0 over the last 30% of the 0.9-second flight, and
                    // odd-numbered feathers spin the other way.
                    Place(_feathers[e, f], Shift(Enemies[e], offset + new Vector2(0f, 0.04f)),
                        0.05f, 200f * feather * (f % 2 == 0 ? 1f : -1f),
                        1f - CardArtAnimation.Phase(feather, 0.7f, 0.3f), 1f, 1f);
                }
            }

            if (shot > 0f && shot < 1f)
            {
                // Aims at where the first chicken will be when the bullet lands (1.6 seconds), not
                // where it is now, so the bullet meets it.
                var target = ChickenAt(0, ShotAt + Flight, out _);
                Place(_bullet, Vector2.Lerp(Shift(p, new Vector2(0.12f, 0.02f)), target, shot),
                    0.05f, 0f, 1f, 1f, 1f);
            }
            else CardArtAnimation.Hide(_bullet);

            if (hit > 0f && hit < 1f)
            {
                // The impact follows the chicken's current position, and the screen shake weakens
                // from 0.02 to 0 as the hit ends.
                Place(_impact, ChickenAt(0, t, out _), 0.3f * CardArtAnimation.Spring(hit),
                    90f * hit, 1f - hit, 1f, 1f);
                Shake(0.02f * (1f - hit));
            }
            else CardArtAnimation.Hide(_impact);
        }
    }
}
