/*
 * Deterministic helpers. Roll maps a seed and a salt to a number in [0, 1) by integer hashing, and
 * PlayerDps estimates a player's damage per second from the gun's stats.
 */
using System;
using UnityEngine;

namespace LanroRex
{
    public static class SharedRandom
    {
        // Salts must stay distinct so two cards sharing a seed don't roll identical values.
        public static float Roll(float seed, int salt)
        {
            // The seed's float bits are combined with the salted product, then shifted and
            // multiplied three times. The products wrap around on overflow, and the mixing relies
            // on that.
            int hash = BitConverter.ToInt32(BitConverter.GetBytes(seed), 0) ^ (int) (uint) (salt * 0x9E3779B1);
            hash = (hash ^ (int) ((uint) hash >> 16)) * 0x7FEB352D;
            hash = (hash ^ (int) ((uint) hash >> 15)) * unchecked((int) 0x846CA68B);
            hash = hash ^ (int) ((uint) hash >> 16);
            // The low 24 bits divided by 2^24 give a value from 0 up to just below 1.
            return (hash & 0xFFFFFF) / (float) 0x1000000;
        }
    }

    // Read off the loadout, never measured.
    public static class PlayerDps
    {
        public const float BaseBulletDamage = 55f;
        public const float Base = 70f;

        public static float Estimate(Player player)
        {
            Gun gun = player != null ? player.data.weaponHandler.gun : null;
            if (gun == null)
            {
                return Base;
            }

            GunAmmo ammo = gun.GetComponentInChildren<GunAmmo>();
            float perShot = BaseBulletDamage * gun.damage * gun.bulletDamageMultiplier
                * Mathf.Max(1, gun.numberOfProjectiles) * Mathf.Max(1, gun.bursts);
            float fireInterval = gun.attackSpeed / Mathf.Max(0.01f, gun.attackSpeedMultiplier);
            int magazine = ammo != null ? Mathf.Max(1, ammo.maxAmmo) : 3;
            float reload = ammo != null
                ? (ammo.reloadTime + ammo.reloadTimeAdd) * ammo.reloadTimeMultiplier : 1.5f;
            // For example, 55 damage per shot, 3 rounds 0.3 s apart and a 2 s reload give 165
            // damage over 2.9 s, about 56.9.
            float cycle = Mathf.Max(0.05f, magazine * fireInterval + reload);
            return Mathf.Max(0f, magazine * perShot / cycle);
        }
    }
}
