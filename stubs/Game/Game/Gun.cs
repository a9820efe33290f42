// Stand-in for the host game's weapons: WeaponHandler, Gun, GunAmmo, spawn entries, ProjectileInit and SoundImplementation.SoundGun.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>Fires the player's gun while the shoot input is held.</summary>
public class WeaponHandler : MonoBehaviour
{
    public Gun gun;
    public CharacterData data;

    public void Awake() => data = GetComponent<CharacterData>();

    public void Update()
    {
        if (gun == null || data == null) return;
        Vector3 aim = data.aimDirection.sqrMagnitude > 0.0001f ? data.aimDirection.normalized : Vector3.right;
        gun.transform.position = transform.position + aim * 0.5f * transform.localScale.x;
        if (gun.shootPosition != null)
        {
            gun.shootPosition.position = transform.position + aim * (0.6f * transform.localScale.x + 0.3f);
            gun.shootPosition.rotation = Quaternion.LookRotation(aim, Vector3.forward);
        }
        if (data.input != null && !data.dead && data.isPlaying) Attack();
    }

    /// <summary>The trigger, every frame: the gun fires on a press (or while held, unless auto fire is off) unless the player is stunned or silenced.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Attack()
    {
        if (gun == null || data.isStunned || data.isSilenced || data.dead) return;
        if (!data.input.shootWasPressed && !(data.input.shootIsPressed && !gun.dontAllowAutoFire)) return;
        gun.Attack(0f);
    }
}

/// <summary>A projectile prefab the gun fires.</summary>
public class ProjectilesToSpawn
{
    public GameObject objectToSpawn;
}

/// <summary>What a card adds to each bullet (a component holder) and to each hit (an effect).</summary>
public class ObjectsToSpawn
{
    public GameObject AddToProjectile, effect;
}

/// <summary>The gun: its stats (multipliers start at 1, additions at 0), the shot and the bullet setup.</summary>
public class Gun : MonoBehaviour
{
    /// <summary>Damage of a bullet at damage 1.</summary>
    public const float BaseDamage = 55f;
    /// <summary>Bullet speed (units/s) at projectileSpeed 1.</summary>
    public const float BaseSpeed = 80f;

    public float damage = 1f, attackSpeed = 1f, projectileSpeed = 1f, reloadTime = 1f, knockback = 1f, gravity = 1f, size, spread,
        timeBetweenBullets, attackSpeedMultiplier = 1f, bulletDamageMultiplier = 1f, projectielSimulatonSpeed = 1f, reloadTimeAdd,
        multiplySpread = 1f, evenSpread, speedMOnBounce = 1f, dmgMOnBounce = 1f, projectileSize, recoilMuiltiplier = 1f, drag,
        destroyBulletAfter, ammoReg, defaultCooldown = 1f, hitMovementMultiplier = 1f;
    public float recoil, bodyRecoil, shake, shakeM = 1f, damageAfterDistanceMultiplier = 1f, overheatMultiplier, timeToReachFullMovementMultiplier, cos, dragMinSpeed,
        chargeDamageMultiplier = 1f, chargeSpreadTo, chargeEvenSpreadTo, chargeSpeedTo, chargeRecoilTo, chargeNumberOfProjectilesTo;
    public int ammo, numberOfProjectiles, bursts, reflects, smartBounce, randomBounces, bulletPortal;
    public bool ignoreWalls, unblockable, isReloading, dontAllowAutoFire, forceSpecificShake, forceSpecificAttackSpeed, lockGunToDefault, useCharge, waveMovement;
    public Color projectileColor = Color.black;
    public ObjectsToSpawn[] objectsToSpawn = new ObjectsToSpawn[0];
    public ProjectilesToSpawn[] projectiles;
    public Player player;
    public Transform shootPosition;
    public SoundImplementation.SoundGun soundGun = new SoundImplementation.SoundGun();
    /// <summary>Called with each bullet after its setup.</summary>
    public Action<GameObject> ShootPojectileAction;
    public float sinceAttack = 10f;
    public GunAmmo gunAmmo;

    /// <summary>Seconds between shots (before the attack speed multiplier).</summary>
    public float usedCooldown
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return Mathf.Max(0f, attackSpeed); }
    }

    public void Awake()
    {
        soundGun.parentGun = this;
        if (player == null) player = GetComponentInParent<Player>();
        gunAmmo = GetComponentInChildren<GunAmmo>();
    }

    /// <summary>Back to the base gun of a player.</summary>
    public void ResetStats()
    {
        damage = projectileSpeed = reloadTime = knockback = gravity = attackSpeedMultiplier = bulletDamageMultiplier = projectielSimulatonSpeed = 1f;
        multiplySpread = speedMOnBounce = dmgMOnBounce = recoilMuiltiplier = defaultCooldown = hitMovementMultiplier = 1f;
        attackSpeed = 0.3f;
        size = spread = timeBetweenBullets = reloadTimeAdd = evenSpread = projectileSize = drag = destroyBulletAfter = ammoReg = 0f;
        ammo = bursts = reflects = smartBounce = randomBounces = 0;
        numberOfProjectiles = 1;
        ignoreWalls = unblockable = isReloading = dontAllowAutoFire = false;
        projectileColor = Color.black;
        objectsToSpawn = new ObjectsToSpawn[0];
        sinceAttack = 10f;
    }

    public void Update()
    {
        float m = attackSpeedMultiplier * (player != null && player.data != null && player.data.stats != null ? player.data.stats.attackSpeedMultiplier : 1f);
        sinceAttack += TimeHandler.deltaTime * m;
    }

    /// <summary>Fires a shot (one round, then one more per burst) when the cooldown has passed (or when forced) and the gun is not reloading.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Attack(float charge, bool forceAttack = false, float damageM = 1f, float recoilMultiplier = 1f, bool useAmmo = true)
    {
        if (!forceAttack && sinceAttack < usedCooldown) return false;
        if (isReloading && useAmmo && !forceAttack) return false;
        sinceAttack = 0f;
        Fire(damageM, useAmmo);
        if (bursts > 0) StartCoroutine(Bursts(bursts, damageM, useAmmo));
        return true;
    }

    private IEnumerator Bursts(int left, float damageM, bool useAmmo)
    {
        for (int i = 0; i < left; i++)
        {
            float wait = Mathf.Max(timeBetweenBullets, 0.01f);
            while (wait > 0f) { wait -= TimeHandler.deltaTime; yield return null; }
            if (player != null && player.data.dead) yield break;
            Fire(damageM, useAmmo);
        }
    }

    /// <summary>One round: the shot sound, numberOfProjectiles bullets, one round of ammo, then each bullet set up by <see cref="BulletInit"/>.</summary>
    public void Fire(float damageM, bool useAmmo)
    {
        int count = Mathf.Max(1, numberOfProjectiles);
        soundGun.PlayShot(count);
        var prefab = projectiles != null && projectiles.Length > 0 ? projectiles[0].objectToSpawn : ProjectileHit.BulletPrefab();
        Vector3 from = shootPosition != null ? shootPosition.position : transform.position;
        Vector3 forward = shootPosition != null ? shootPosition.forward : transform.forward;
        if (player != null && player.data != null) forward = player.data.aimDirection;
        var bullets = new List<GameObject>();
        for (int i = 0; i < count; i++) bullets.Add(PhotonNetwork.Instantiate(prefab.name, from, Quaternion.LookRotation(forward, Vector3.forward)));
        // The round is taken from the magazine before the bullets are set up (their init arrives by RPC).
        if (useAmmo && (gunAmmo != null || (gunAmmo = GetComponentInChildren<GunAmmo>()) != null)) gunAmmo.Shoot(bullets[count - 1]);
        foreach (var bullet in bullets) BulletInit(bullet, count, damageM, UnityEngine.Random.Range(0f, 1f), useAmmo);
    }

    /// <summary>Sets a fired bullet up from the gun: owner, damage, force, speed, gravity, spread, bounces, spawned objects, colour.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BulletInit(GameObject bullet, int usedNumberOfProjectiles, float damageM, float randomSeed, bool useAmmo = true)
    {
        var hit = bullet.GetComponent<ProjectileHit>();
        var move = bullet.GetComponent<MoveTransform>();
        var trail = bullet.GetComponent<RayCastTrail>();
        var owner = player != null ? player : GetComponentInParent<Player>();
        if (hit != null)
        {
            hit.ownPlayer = owner;
            hit.damage = BaseDamage * damage * bulletDamageMultiplier * damageM;
            hit.force = hit.force * knockback;
            hit.objectsToSpawn = objectsToSpawn;
            hit.unblockable = unblockable;
            hit.dmgMOnBounce = dmgMOnBounce;
        }
        if (move != null)
        {
            move.localForce *= projectileSpeed;
            move.gravity *= gravity;
            move.simulationSpeed *= projectielSimulatonSpeed;
            move.speedMOnBounce = speedMOnBounce;
            float total = spread * multiplySpread;
            move.selectedSpread = usedNumberOfProjectiles > 1 && total <= 0f ? (randomSeed - 0.5f) * 0.1f : (randomSeed - 0.5f) * 2f * total;
        }
        if (trail != null)
        {
            trail.teamID = owner != null ? owner.playerID : -1;
            trail.size += projectileSize + size;
            trail.ignoreWalls = ignoreWalls;
        }
        var reflect = bullet.GetComponent<RayHitReflect>();
        if (reflect != null) reflect.reflects = reflects;
        var attack = bullet.GetComponent<SpawnedAttack>();
        if (attack != null)
        {
            attack.spawner = owner;
            if (projectileColor != Color.black) attack.SetColor(projectileColor);
        }
        foreach (var spawn in objectsToSpawn ?? new ObjectsToSpawn[0])
        {
            if (spawn?.AddToProjectile == null) continue;
            var added = Instantiate(spawn.AddToProjectile, bullet.transform.position, bullet.transform.rotation);
            added.transform.SetParent(bullet.transform, true);
            added.SetActive(true);
        }
        ShootPojectileAction?.Invoke(bullet);
    }
}

/// <summary>The gun's magazine: shots, reloads (when empty, or free after a reload time without shooting), regeneration and the ammo display; all paused while its player is dead.</summary>
public class GunAmmo : MonoBehaviour
{
    public Gun gun;
    public int maxAmmo = 3, currentAmmo;
    public float reloadTime = 2f, reloadTimeAdd, reloadTimeMultiplier = 1f, ammoReg, freeReloadCounter, currentRegCounter, reloadCounter;
    public int shownBullets;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (gun == null) gun = GetComponentInParent<Gun>();
        currentAmmo = maxAmmo;
        ReDrawTotalBullets();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (gun == null || (gun.player != null && gun.player.data.dead)) return;
        float dt = TimeHandler.deltaTime;
        if (gun.isReloading)
        {
            reloadCounter -= dt;
            if (reloadCounter <= 0f) ReloadAmmo();
            return;
        }
        if (currentAmmo < maxAmmo)
        {
            freeReloadCounter += dt;
            if (currentAmmo > 0 && freeReloadCounter >= ReloadTime())
            {
                freeReloadCounter = 0f;
                ReloadAmmo(false);
                return;
            }
            currentRegCounter += ammoReg * dt * maxAmmo;
            if (currentRegCounter >= 1f)
            {
                int add = (int)currentRegCounter;
                currentAmmo = Mathf.Min(maxAmmo, currentAmmo + add);
                currentRegCounter -= add;
                SetActiveBullets(false);
            }
        }
        if (currentAmmo <= 0)
        {
            gun.isReloading = true;
            reloadCounter = ReloadTime();
        }
    }

    /// <summary>Back to the base magazine, full.</summary>
    public void ResetStats()
    {
        maxAmmo = 3;
        reloadTime = 2f;
        reloadTimeAdd = ammoReg = freeReloadCounter = currentRegCounter = reloadCounter = 0f;
        reloadTimeMultiplier = 1f;
        currentAmmo = maxAmmo;
        if (gun != null) gun.isReloading = false;
    }

    /// <summary>Takes a round for a shot; an empty magazine starts the reload.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot(GameObject projectile)
    {
        currentAmmo--;
        freeReloadCounter = 0f;
        if (currentAmmo <= 0)
        {
            currentAmmo = 0;
            gun.isReloading = true;
            reloadCounter = ReloadTime();
        }
        SetActiveBullets(false);
    }

    /// <summary>Seconds a reload takes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float ReloadTime() => (reloadTime + reloadTimeAdd + (gun != null ? gun.reloadTimeAdd : 0f)) * reloadTimeMultiplier * (gun != null ? gun.reloadTime : 1f);

    /// <summary>Fills the magazine and ends the reload.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReloadAmmo(bool playSound = true)
    {
        currentAmmo = maxAmmo;
        reloadCounter = 0f;
        if (gun != null) gun.isReloading = false;
        SetActiveBullets(true);
    }

    /// <summary>Redraws the magazine display after a change of size.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReDrawTotalBullets()
    {
        SetActiveBullets(true);
    }

    /// <summary>Shows as many bullets as are loaded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetActiveBullets(bool forceTurnOn)
    {
        shownBullets = forceTurnOn ? maxAmmo : Mathf.Clamp(currentAmmo, 0, maxAmmo);
    }
}

/// <summary>Sets a bullet up on every client by RPC (offline, locally).</summary>
public class ProjectileInit : MonoBehaviour
{
    private static Gun GunOf(int senderID, int gunID = -1)
    {
        var player = PlayerManager.instance != null ? PlayerManager.instance.GetPlayerWithID(senderID) : null;
        if (player == null) return null;
        var guns = player.GetComponentsInChildren<Gun>();
        return gunID >= 0 && gunID < guns.Length ? guns[gunID] : player.data.weaponHandler.gun;
    }

    [PunRPC]
    public void RPCA_Init(int senderID, int nrOfProj, float dmgM, float randomSeed) => GunOf(senderID)?.BulletInit(gameObject, nrOfProj, dmgM, randomSeed, true);

    [PunRPC]
    public void RPCA_Init_SeparateGun(int senderID, int gunID, int nrOfProj, float dmgM, float randomSeed) => GunOf(senderID, gunID)?.BulletInit(gameObject, nrOfProj, dmgM, randomSeed, true);

    [PunRPC]
    public void RPCA_Init_noAmmoUse(int senderID, int nrOfProj, float dmgM, float randomSeed) => GunOf(senderID)?.BulletInit(gameObject, nrOfProj, dmgM, randomSeed, false);
}

namespace SoundImplementation
{
    /// <summary>The gun's sounds; it plays nothing here but counts the shots.</summary>
    public class SoundGun
    {
        public Gun parentGun;
        public int shotsPlayed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayShot(int currentNumberOfProjectiles = 1)
        {
            shotsPlayed++;
        }
    }
}
