/*
 * A small shooter fires an oversized revolver at an enemy, on a 2.6-long loop. Build creates the
 * seven images once. Animate then places or hides each image using only the loop time t.
 * Everything is timed from Fire (0.6): before it the gun wobbles, and at it the shooter recoils.
 * At the same moment a flash and smoke appear at the muzzle, and a bullet crosses to the enemy in
 * Travel (0.2). The enemy spins away from 0.8 and drops back to its spot from 1.8.
 */
using UnityEngine;

namespace LanroRex.Art
{
    public class OversizedGunArt : CardArtAnimation
    {
        private const float Fire = 0.6f;
        private const float Travel = 0.2f;
        private const float Ground = 0.12f;

        private UnityEngine.UI.Image _ground, _player, _gun, _enemy, _bullet, _flash, _smoke;
        private static readonly Vector2 Me = new Vector2(0.2f, 0.21f);
        private static readonly Vector2 Enemy = new Vector2(0.78f, 0.21f);
        protected override float Loop => 2.6f;

        protected override void Build()
        {
            _ground = Piece("ground");
            _enemy = Piece("player", EnemyColor);
            _player = Piece("player", PlayerColor);
            _gun = Piece("revolver");
            _smoke = Piece("smoke", new Color(0.8f, 0.8f, 0.8f));
            _flash = Piece("spark", new Color(1f, 0.8f, 0.3f));
            _bullet = Piece("bullet", new Color(1f, 0.6f, 0.2f));
        }

        protected override void Animate(float t)
        {
            PlaceBox(_ground, new Vector2(0.5f, Ground / 2f), new Vector2(Aspect * 1.1f, Ground), 0f, 1f);

            // Recoil: the shooter kicks back right as it fires, then settles
            float shock = EaseOut(Phase(t, Fire, 0.3f)) * (1f - EaseInOut(Phase(t, 1.2f, 0.8f)));
            // The gun wobbles while aiming
            float wobble = t < Fire ? 3f * Mathf.Sin(t * 9f) : 0f;
            // The sine term adds up to 25 degrees on top of the wobble and falls back to 0 when
            // its argument reaches 1, which leaves the gun level. Min keeps the argument from
            // going past 1. At a value of 0.5 the kick is the full 25.
            float kick = wobble + 25f * Mathf.Sin(Mathf.Min(1f, Phase(t, Fire, 0.25f)) * Mathf.PI);

            // The gun is big and the character is small — the joke
            Vector2 me = Me + new Vector2(-0.1f * shock, 0f);
            Place(_player, me, 0.18f);
            Place(_gun, Shift(me, new Vector2(0.14f, 0.03f)), 0.2f, kick);

            // The muzzle point moves with the shooter, so the flash, smoke and bullet all start
            // from the recoiled position.
            Vector2 muzzle = Shift(me, new Vector2(0.3f, 0.06f));
            // The flash shows only from 0.6 to 0.68, and t*900 spins it quickly.
            if (t > Fire && t < Fire + 0.08f)
                Place(_flash, muzzle, 0.16f, t * 900f);
            else
                Hide(_flash);
            float smoke = Phase(t, Fire, 0.7f);
            if (smoke > 0f && smoke < 1f)
                Place(_smoke, muzzle + new Vector2(0f, 0.08f * smoke), 0.08f + 0.1f * smoke,
                    smoke * 60f, 0.6f * (1f - smoke));
            else
                Hide(_smoke);

            // The bullet is drawn only while flight is strictly between 0 and 1, so it is hidden
            // before the shot and after it arrives.
            float flight = Phase(t, Fire, Travel);
            if (flight > 0f && flight < 1f)
                Place(_bullet, Vector2.Lerp(muzzle, Enemy, flight), 0.06f, 0f, 1f, 1.8f);
            else
                Hide(_bullet);

            // The dummy reels hard, then drops back in
            float hit = Phase(t, Fire + Travel, 0.45f);
            float recover = Phase(t, 1.8f, 0.5f);
            if (hit > 0f && hit < 1f)
                Shake(0.02f * (1f - hit));
            // Until recover starts, the enemy is pushed up to 0.4 right and lifted on an arc up to
            // 0.15. Once recover starts, the enemy falls from y 1.15 back to Enemy.y at its
            // original x.
            Vector2 enemy = recover > 0f
                ? new Vector2(Enemy.x, Mathf.Lerp(1.15f, Enemy.y, Spring(recover)))
                : Enemy + new Vector2(0.4f * EaseOut(hit), 0.15f * Mathf.Sin(hit * Mathf.PI));
            // During the hit window the enemy turns two full turns backwards, and it stops
            // spinning once the drop begins.
            float reel = recover > 0f ? 0f : -720f * hit;
            Place(_enemy, enemy, 0.2f, reel);
        }
    }
}
