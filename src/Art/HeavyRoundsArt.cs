/*
 * Holds two looping animations. In the first, a slow bullet crosses to the enemy, where an
 * explosion grows and fades while the enemy recoils and tilts. In the second, the player grows,
 * then takes Steps heavy steps to the right, each squashing the body, shaking the view and kicking
 * up dust, and shrinks again as the loop restarts.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Art
{
    /// <summary>
    /// Heavy Rounds: a slow, heavy shot lands on the enemy with an explosion that knocks them back.
    /// </summary>
    public class HeavyRoundsArt : CardArtAnimation
    {
        private static readonly Vector2 Left = new Vector2(0.18f, 0.3f);
        private static readonly Vector2 Right = new Vector2(0.80f, 0.3f);
        private const float PlayerSize = 0.22f, ShootAt = 0.3f, Travel = 1.3f, BoomTime = 0.5f;

        private Image _left, _right, _bullet, _boom;
        protected override float Loop => 2.6f;

        protected override void Build()
        {
            _left = Piece("player", PlayerColor);
            _right = Piece("player", EnemyColor);
            _bullet = Piece("bullet", new Color(1f, 0.55f, 0.2f));
            _boom = Piece("boom");
        }

        protected override void Animate(float t)
        {
            float k = Phase(t, ShootAt, Travel);
            // The bullet leaves at 0.3 s and lands at 1.6 s, which is when the 0.5 s explosion
            // begins.
            float hit = Phase(t, ShootAt + Travel, BoomTime);

            // the shooter recoils when firing
            float lean = Mathf.Sin(Phase(t, ShootAt, 0.25f) * Mathf.PI) * 0.03f;
            Place(_left, Left - new Vector2(lean, 0f), PlayerSize);

            // The flinch peaks a quarter second after impact, when hit * 2 reaches 1, and holds
            // there until it is released over the loop's last 0.5 s; before the landing it stays
            // 0.
            float flinch = hit > 0f ? Mathf.Sin(Mathf.Min(1f, hit * 2f) * Mathf.PI * 0.5f) * (1f - Phase(t, Loop - 0.5f, 0.5f)) : 0f;
            Place(_right, Right + new Vector2(0.08f * flinch, 0f), PlayerSize, -25f * flinch);

            if (k > 0f && k < 1f)
            {
                float x = Mathf.Lerp(Left.x + 0.1f, Right.x - 0.1f, k);
                Place(_bullet, new Vector2(x, Right.y + Mathf.Sin(k * 12f) * 0.01f), 0.16f, 0f, 1f, 1.6f);
            }
            else Hide(_bullet);

            // the explosion where it landed
            if (hit > 0f && hit < 1f)
            {
                Place(_boom, Right, 0.5f * Spring(hit), hit * 30f, 1f - hit);
                // The view shakes only for the first 0.15 s of the explosion, easing from 0.02
                // down to 0.
                if (hit < 0.3f) Shake(0.02f * (1f - hit / 0.3f));
            }
            else Hide(_boom);
        }
    }

    /// <summary>
    /// Heavyweight: you grow bigger, and every heavy step shakes the ground.
    /// </summary>
    public class HeavyweightArt : CardArtAnimation
    {
        private const int Steps = 4;
        private const float Small = 0.24f, Big = 0.36f, Ground = 0.12f;
        private const float Grow = 0.6f, Step = 0.45f;   // seconds to grow; how often a step lands

        private Image _ground, _player, _dust;
        protected override float Loop => 2.9f;

        protected override void Build()
        {
            _ground = Piece("ground");
            _dust = Piece("smoke", new Color(0.8f, 0.75f, 0.65f));
            _player = Piece("player", PlayerColor);
        }

        protected override void Animate(float t)
        {
            PlaceBox(_ground, new Vector2(0.5f, 0.06f), new Vector2(Aspect * 1.1f, Ground));

            // first the size-up, then the steps
            float start = Phase(t, 0f, Grow);
            float reset = Phase(t, Loop - 0.4f, 0.4f);   // the loop restarting

            // The size springs from Small to Big over the first Grow seconds and returns to Small
            // over the last 0.4 s, so the loop restarts at Small.
            float size = Mathf.Lerp(Mathf.Lerp(Small, Big, Spring(start)), Small, reset);

            // hitTime counts steps since growing ended: at t = 1.5 it is 2.0, so hit = 2, since =
            // 0 and land = 1; at t = 1.56, since is about 0.13 and land about 0.11. From 2.4 s on,
            // hit stays at Steps and no step lands.
            float hitTime = Mathf.Max(0f, t - Grow) / Step;
            int hit = Mathf.Min(Steps, Mathf.FloorToInt(hitTime));
            float since = hit < Steps ? hitTime - hit : 0f;

            // walk forward step by step
            float x = Mathf.Lerp(0.30f, 0.70f, Mathf.Clamp01(hitTime / Steps));
            float flinch = hit < Steps && t > Grow ? Mathf.Sin(since * Mathf.PI) * 0.03f : 0f;

            float land = hit < Steps && t > Grow && since < 0.15f ? 1f - since / 0.15f : 0f;

            // Centring at Ground + size / 2 keeps the feet on the ground as the size changes.
            Place(_player, new Vector2(x, Ground + size / 2f + flinch), size, 0f, 1f, 1f + 0.12f * land, 1f - 0.10f * land);

            if (land > 0f && t > Grow + 0.05f)
            {
                Shake(0.012f * land);
                Place(_dust, new Vector2(x, Ground + 0.03f), size * (1.2f - 0.3f * land), 0f, 0.6f * land, 1.8f, 0.5f);
            }
            else Hide(_dust);
        }
    }
}
