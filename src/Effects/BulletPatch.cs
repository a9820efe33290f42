using HarmonyLib;
using LanroRex.Cards;
using UnityEngine;

namespace LanroRex.Effects
{
    /// <summary>
    /// Restyles and re-rolls each bullet as it is fired. Rolls use the shot's shared random seed,
    /// so every peer rolls the same.
    /// </summary>
    [HarmonyPatch(typeof(Gun), "BulletInit")]
    static class BulletPatch
    {
        // Per-bullet rolls are keyed by (seed, salt), so independent rolls must use independent
        // salts.
        private const int RouletteSalt = 1;
        private const int DiscoSpeedSalt = 2;
        private const int DiscoColorSalt = 3;

        private static void Postfix(Gun __instance, GameObject bullet, int usedNumberOfProjectiles,
            float damageM, float randomSeed)
        {
            // Bullets without a hit component or owner are left untouched; the later steps need
            // both.
            var hit = bullet.GetComponent<ProjectileHit>();
            var owner = hit != null ? hit.ownPlayer : null;
            if (owner == null)
            {
                return;
            }

            // Disco Rounds — palette-swap the bullet and re-roll its muzzle speed.
            if (ChaosCard.Count(owner, DiscoRounds.Card) > 0)
            {
                var move = bullet.GetComponent<MoveTransform>();
                if (move != null)
                {
                    // Raises 10 to a shared roll in [0,1) and scales by 0.3, giving a log-uniform
                    // factor from 0.3x to 3x: a roll of 0.5 gives about 0.95x.
                    float factor = 0.3f * Mathf.Pow(10f, SharedRandom.Roll(randomSeed, DiscoSpeedSalt));
                    move.localForce *= factor;
                }

                BulletLook.Paint(bullet, Color.HSVToRGB(SharedRandom.Roll(randomSeed, DiscoColorSalt), 0.85f, 1f));
            }

            // Russian Roulette — each copy is an independent bet.
            int copies = ChaosCard.Count(owner, RussianRoulette.Card);
            bool loaded = false;
            for (int i = 0; i < copies; i++)
            {
                // Salts 1, 101, 201 keep every copy's bet independent and clear of the Disco salts
                // 2 and 3. Each copy fires with a 15% chance and multiplies damage by 4, so two
                // hits give 16x.
                if (SharedRandom.Roll(randomSeed, RouletteSalt + 100 * i) < 0.15f)
                {
                    hit.damage *= 4f;
                    loaded = true;
                }
            }

            // The red, doubled look is applied once however many copies fired, and after Disco so
            // it wins.
            if (loaded)
            {
                BulletLook.Paint(bullet, new Color(1f, 0.08f, 0.08f));
                BulletLook.Scale(bullet, 2f);
            }

            // Snowball — stacked bonus damage and size.
            var snowball = owner.GetComponent<SnowballMono>();
            if (snowball != null && snowball.Stacks > 0)
            {
                // Applied after the roulette multiplier; both are multiplicative, so the order
                // does not change the damage.
                hit.damage *= snowball.DamageMultiplier;
                BulletLook.Scale(bullet, snowball.LookScale);
            }

            // Keg Launcher — the launcher decides whether this bullet is a keg.
            var kegLauncher = owner.GetComponent<KegLauncherMono>();
            if (kegLauncher != null && kegLauncher.NextIsKeg())
            {
                KegBullet.Make(bullet);
            }

            // Vanish — let the effect count the shot.
            VanishMono.OnShot(owner);
        }
    }
}
