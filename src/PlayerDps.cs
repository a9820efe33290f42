using UnityEngine;

namespace LanroRex
{
    // How hard a player currently hits, as damage per second: the threat yardstick.
    public static class PlayerDps
    {
        public const float BaseBulletDamage = 55; // what one bullet deals, for most weapons
        public const float Base = 70; // the estimate when the player has no gun

        public static float Estimate(Player player)
        {
            var gun = player != null ? player.data.weaponHandler.gun : null;
            if (gun == null) return Base;

            // Damage per bullet: the base one, scaled by this weapon and anything on top of it.
            var ammo = gun.GetComponentInChildren<GunAmmo>();
            // Example: 55 × 1 × 1 × 3 projectiles × 1 burst × 1 = 165 per shot.
            var damage = BaseBulletDamage * gun.damage * gun.bulletDamageMultiplier
                * Mathf.Max(1, gun.numberOfProjectiles) * Mathf.Max(1, gun.bursts)
                * Cards.OneIsEnough.DamageFor(player);

            // Time per magazine: fire it dry, then reload it.
            var attackSpeed = gun.attackSpeed / Mathf.Max(0.01f, gun.attackSpeedMultiplier);
            // Without an ammo component, it assumes 3 rounds and a 1.5 s reload.
            var clip = ammo != null ? Mathf.Max(1, Cards.Revolver.MaxAmmo(ammo)) : 3;
            var reload = ammo != null ? (ammo.reloadTime + ammo.reloadTimeAdd) * ammo.reloadTimeMultiplier : 1.5f;
            reload *= Cards.OneIsEnough.ReloadFor(player);
            // Floors keep the divisor above zero.
            var cycle = Mathf.Max(0.05f, clip * attackSpeed + reload);

            // Example: clip 3, 165 damage, attackSpeed 0.3, reload 1.5. The cycle is 2.4 s, so 495
            // / 2.4 ≈ 206 DPS.
            return Mathf.Max(0f, clip * damage / cycle);
        }
    }
}
