// Stand-in for the host game's health side: HealthHandler (damage, force, healing, death, revive), CharacterStatModifiers, HealthBar, stun, silence, DamagableEvent.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

/// <summary>A player's health: damage, knockback, healing, regeneration, death and revive.</summary>
public class HealthHandler : MonoBehaviour
{
    public CharacterData data;
    public bool isRespawning;
    public float regeneration;
    /// <summary>Seconds a phoenix death waits before the revive.</summary>
    public float respawnDelay = 2f;
    /// <summary>Called after a revive.</summary>
    public Action reviveAction;

    public void Awake() => data = GetComponent<CharacterData>();

    /// <summary>Regeneration, and death when health ran out on the way.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (data.dead || isRespawning) return;
        if (regeneration > 0f && data.health < data.maxHealth) Heal(regeneration * TimeHandler.deltaTime);
    }

    public void Heal(float healAmount)
    {
        if (healAmount <= 0f || data.dead) return;
        data.health = Mathf.Min(data.maxHealth, data.health + healAmount);
    }

    /// <summary>Takes a hit: offline straight to <see cref="DoDamage"/>.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CallTakeDamage(Vector2 damage, Vector2 position, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true)
    {
        if (damage == Vector2.zero) return;
        DoDamage(damage, position, Color.red, damagingWeapon, damagingPlayer, false, lethal, false);
    }

    [PunRPC]
    public void RPCA_SendTakeDamage(Vector2 damage, Vector2 position, bool lethal = true, int playerID = -1)
    {
        var source = PlayerManager.instance != null ? PlayerManager.instance.GetPlayerWithID(playerID) : null;
        DoDamage(damage, position, Color.red, null, source, false, lethal, false);
    }

    /// <summary>
    /// Takes the damage unless blocking (and not ignoring the block), dead or respawning; spread over
    /// secondsToTakeDamageOver when set; tells both sides (lifesteal for the dealer) and kills at 0 health.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoDamage(Vector2 damage, Vector2 position, Color blinkColor, GameObject damagingWeapon = null, Player damagingPlayer = null, bool healthRemoval = false, bool lethal = true, bool ignoreBlock = false)
    {
        if (damage == Vector2.zero || data.dead || isRespawning) return;
        if (!ignoreBlock && data.block != null && data.block.IsBlocking()) return;
        if (damagingPlayer != null) data.lastSourceOfDamage = damagingPlayer;
        if (!healthRemoval && data.stats.secondsToTakeDamageOver > 0f)
        {
            StartCoroutine(DamageOverTime(damage, position, data.stats.secondsToTakeDamageOver, damagingPlayer, lethal));
            return;
        }
        data.health -= damage.magnitude;
        bool self = damagingPlayer == data.player;
        data.stats.WasDealtDamage(damage, self);
        if (damagingPlayer != null && damagingPlayer.data != null) damagingPlayer.data.stats.DealtDamage(damage, self, data.player);
        if (data.health <= 0f)
        {
            if (lethal) Die(damage);
            else data.health = 1f;
        }
    }

    private IEnumerator DamageOverTime(Vector2 damage, Vector2 position, float seconds, Player damagingPlayer, bool lethal)
    {
        float left = seconds;
        while (left > 0f && !data.dead)
        {
            float dt = Mathf.Min(left, Mathf.Max(TimeHandler.deltaTime, 0.0001f));
            left -= dt;
            DoDamage(damage * (dt / seconds), position, Color.red, null, damagingPlayer, true, lethal, true);
            yield return null;
        }
    }

    /// <summary>Dies for good, or through a phoenix death while revives remain.</summary>
    public void Die(Vector2 deathDirection)
    {
        if (data.stats.remainingRespawns > 0) RPCA_Die_Phoenix(deathDirection);
        else RPCA_Die(deathDirection);
    }

    /// <summary>Dies: marked dead, its body out of play (the player object stays active); the players still alive are counted.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Die(Vector2 deathDirection)
    {
        if (data.dead) return;
        data.dead = true;
        data.health = 0f;
        SetBody(false);
        var manager = PlayerManager.instance;
        if (manager != null) manager.PlayerDiedAction?.Invoke(data.player, manager.AlivePlayers());
    }

    /// <summary>Uses one revive: hidden while respawning, then revived in place.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Die_Phoenix(Vector2 deathDirection)
    {
        if (data.dead || isRespawning) return;
        data.stats.remainingRespawns--;
        isRespawning = true;
        data.health = 0f;
        gameObject.SetActive(false);
        PlayerManager.Instance.StartCoroutine(Respawn());
    }

    private IEnumerator Respawn()
    {
        float wait = respawnDelay;
        while (wait > 0f) { wait -= TimeHandler.deltaTime; yield return null; }
        if (this != null && isRespawning && !data.dead) Revive(false);
    }

    /// <summary>Back alive at full health; a full revive also restores the revives.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Revive(bool isFullRevive = true)
    {
        data.dead = false;
        isRespawning = false;
        data.health = data.maxHealth;
        if (isFullRevive) data.stats.remainingRespawns = data.stats.respawns;
        if (data.stunHandler != null) data.stunHandler.StopStun();
        if (data.silenceHandler != null) data.silenceHandler.StopSilence();
        if (data.playerVel != null) data.playerVel.velocity = Vector2.zero;
        data.lastSourceOfDamage = null;
        gameObject.SetActive(true);
        SetBody(true);
        reviveAction?.Invoke();
    }

    private void SetBody(bool on)
    {
        foreach (var body in GetComponents<Collider2D>()) body.enabled = on;
    }

    /// <summary>Knockback, offline straight to <see cref="TakeForce"/>.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CallTakeForce(Vector2 force, ForceMode2D forceMode = ForceMode2D.Impulse, bool forceIgnoreMass = false, bool ignoreBlock = false, float setFlying = 0f)
    {
        TakeForce(force, forceMode, forceIgnoreMass, ignoreBlock, setFlying);
    }

    /// <summary>Pushes the player (not while blocking unless ignoring the block): an impulse divided by the mass, or a force over a frame.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeForce(Vector2 force, ForceMode2D forceMode = ForceMode2D.Impulse, bool forceIgnoreMass = false, bool ignoreBlock = false, float setFlying = 0f)
    {
        if (data.dead || (!ignoreBlock && data.block != null && data.block.IsBlocking())) return;
        var vel = data.playerVel;
        if (vel == null) return;
        float mass = forceIgnoreMass ? 100f : Mathf.Max(1f, vel.mass);
        Vector2 change = force / mass;
        if (forceMode == ForceMode2D.Force) change *= TimeHandler.deltaTime;
        vel.velocity += change;
    }

    /// <summary>Pulls the players within reach towards a point for a time.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_SendForceTowardsPointOverTime(float force, float drag, float clampDistancce, Vector2 point, float time, int playerViewID, bool forceIgnoreMass = false, bool ignoreBlock = false)
    {
        StartCoroutine(ForceTowards(force, drag, clampDistancce, point, time, forceIgnoreMass, ignoreBlock));
    }

    private IEnumerator ForceTowards(float force, float drag, float clamp, Vector2 point, float time, bool ignoreMass, bool ignoreBlock)
    {
        for (float t = 0f; t < time; t += TimeHandler.deltaTime)
        {
            Vector2 to = point - (Vector2)transform.position;
            if (clamp > 0f && to.magnitude > clamp) to = to.normalized * clamp;
            TakeForce(to * force, ForceMode2D.Force, ignoreMass, ignoreBlock, 0f);
            if (data.playerVel != null) data.playerVel.velocity *= Mathf.Clamp01(1f - drag * TimeHandler.deltaTime);
            yield return null;
        }
    }
}

/// <summary>A player's stat modifiers; on a card they are the values the card applies.</summary>
public class CharacterStatModifiers : MonoBehaviour
{
    public CharacterData data;
    public float health = 1f, movementSpeed = 1f, jump = 1f, sizeMultiplier = 1f, lifeSteal, secondsToTakeDamageOver, attackSpeedMultiplier = 1f,
        gravity = 1f, regen, slow, tasteOfBloodSpeed = 1f, rageSpeed = 1f;
    public int numberOfJumps, respawns, remainingRespawns;
    public bool automaticReload = true;
    public List<GameObject> objectsAddedToPlayer = new List<GameObject>();
    /// <summary>Called when this player took damage (damage, self damage).</summary>
    public Action<Vector2, bool> WasDealtDamageAction;
    /// <summary>Called when this player dealt damage (damage, self damage).</summary>
    public Action<Vector2, bool> DealtDamageAction;

    public void Awake() => data = GetComponent<CharacterData>();

    /// <summary>The per-frame multipliers start from 1 each frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        attackSpeedMultiplier = 1f;
    }

    /// <summary>Size and mass from max health and sizeMultiplier.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConfigureMassAndSize()
    {
        float hp = Mathf.Max(1f, data.maxHealth) / 100f * 1.2f;
        transform.localScale = Vector3.one * (1.2f * Mathf.Pow(hp, 0.2f) * sizeMultiplier);
        if (data.playerVel != null) data.playerVel.mass = 100f * Mathf.Pow(hp, 0.8f) * sizeMultiplier;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WasDealtDamage(Vector2 damage, bool selfDamage)
    {
        WasDealtDamageAction?.Invoke(damage, selfDamage);
    }

    /// <summary>This player dealt damage: lifesteal heals it.</summary>
    public void DealtDamage(Vector2 damage, bool selfDamage, Player damagedPlayer = null)
    {
        if (!selfDamage && lifeSteal != 0f) data.healthHandler.Heal(damage.magnitude * lifeSteal);
        DealtDamageAction?.Invoke(damage, selfDamage);
    }

    /// <summary>Back to the base player: stats, gun, ammo, block, gravity, health and size; added objects removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetStats()
    {
        foreach (var o in objectsAddedToPlayer) if (o != null) Destroy(o);
        objectsAddedToPlayer.Clear();
        health = movementSpeed = jump = sizeMultiplier = attackSpeedMultiplier = gravity = tasteOfBloodSpeed = rageSpeed = 1f;
        lifeSteal = secondsToTakeDamageOver = regen = slow = 0f;
        numberOfJumps = respawns = remainingRespawns = 0;
        automaticReload = true;
        if (data == null) data = GetComponent<CharacterData>();
        var gun = data.weaponHandler != null ? data.weaponHandler.gun : null;
        if (gun != null)
        {
            gun.ResetStats();
            var ammo = gun.GetComponentInChildren<GunAmmo>(true);
            if (ammo != null) ammo.ResetStats();
        }
        if (data.block != null) data.block.ResetStats();
        var g = GetComponent<Gravity>();
        if (g != null) { g.gravityForce = Gravity.BaseForce; g.exponent = 1f; }
        if (data.healthHandler != null) data.healthHandler.regeneration = 0f;
        data.maxHealth = data.health = 100f;
        data.jumps = 1;
        data.currentJumps = 1;
        ConfigureMassAndSize();
    }
}

/// <summary>The bar over a player: the health fill and a white trail that follows it.</summary>
public class HealthBar : MonoBehaviour
{
    public Image hp, white;
    public CharacterData data;

    public void Awake() => data = GetComponentInParent<CharacterData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (data == null || hp == null) return;
        float fill = data.maxHealth > 0f ? Mathf.Clamp01(data.health / data.maxHealth) : 0f;
        hp.fillAmount = fill;
        if (white != null) white.fillAmount = Mathf.Max(fill, Mathf.MoveTowards(white.fillAmount, fill, TimeHandler.deltaTime));
    }
}

/// <summary>Stuns a player: no moving, shooting or blocking until the time runs out.</summary>
public class StunHandler : MonoBehaviour
{
    public CharacterData data;

    public void Awake() => data = GetComponent<CharacterData>();

    public void Update()
    {
        if (data.stunTime > 0f) data.stunTime -= TimeHandler.deltaTime;
        if (data.isStunned && data.stunTime <= 0f) StopStun();
    }

    public void AddStun(float f)
    {
        if (data.dead || f <= data.stunTime) return;
        data.stunTime = f;
        if (!data.isStunned) StartStun();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartStun()
    {
        data.isStunned = true;
    }

    public void StopStun()
    {
        data.isStunned = false;
        data.stunTime = 0f;
    }
}

/// <summary>Silences a player: no shooting or blocking until the time runs out.</summary>
public class SilenceHandler : MonoBehaviour
{
    public CharacterData data;

    public void Awake() => data = GetComponent<CharacterData>();

    public void Update()
    {
        if (data.silenceTime > 0f) data.silenceTime -= TimeHandler.deltaTime;
        if (data.isSilenced && data.silenceTime <= 0f) StopSilence();
    }

    [PunRPC]
    public void RPCA_AddSilence(float f)
    {
        if (data.dead || f <= data.silenceTime) return;
        data.silenceTime = f;
        if (!data.isSilenced) StartSilence();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartSilence()
    {
        data.isSilenced = true;
    }

    public void StopSilence()
    {
        data.isSilenced = false;
        data.silenceTime = 0f;
    }
}

/// <summary>Something on the map that takes damage (a box, a barrel).</summary>
public class DamagableEvent : MonoBehaviour
{
    public bool dead;
    public float currentHP = 100f;
    public Action<Vector2, Player> damageEvent;
    public Action deathEvent;

    public void TakeDamage(Vector2 damage, Vector2 damagePosition, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true, bool ignoreBlock = false)
    {
        if (dead) return;
        currentHP -= damage.magnitude;
        damageEvent?.Invoke(damage, damagingPlayer);
        if (currentHP <= 0f && lethal)
        {
            dead = true;
            deathEvent?.Invoke();
        }
    }
}
