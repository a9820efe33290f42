// Stand-in for the host game's block: Block (cooldown, extra blocks, the six block delegates) and BlockTrigger.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>A block effect on a card object, and the kinds of block.</summary>
public class BlockTrigger : MonoBehaviour
{
    public enum BlockTriggerType { Default, None, ShieldCharge, Echo, Empower }
}

/// <summary>
/// The player's block: a short window in which damage, force and bullets are blocked, on a
/// cooldown of (cooldown + cdAdd) * cdMultiplier; each block runs the block delegates.
/// </summary>
public class Block : MonoBehaviour
{
    /// <summary>Seconds a block protects.</summary>
    public const float BlockTime = 0.3f;
    /// <summary>Seconds between a block and each extra block.</summary>
    public const float ExtraBlockDelay = 0.15f;

    public CharacterData data;
    public float cooldown = 4f, cdMultiplier = 1f, cdAdd, forceToAdd, forceToAddUp, healing;
    public int additionalBlocks;
    public List<GameObject> objectsToSpawn = new List<GameObject>();
    /// <summary>Seconds since the last block started.</summary>
    public float sinceBlock = 100f;
    /// <summary>Seconds since the cooldown started.</summary>
    public float counter = 100f;
    public int blocksDone;
    public Action<BlockTrigger.BlockTriggerType> BlockAction, BlockActionEarly, SuperFirstBlockAction, FirstBlockActionThatDelaysOthers;
    public Action<GameObject, Vector3, Vector3> BlockProjectileAction;
    public Action BlockRechargeAction;

    public void Awake() => data = GetComponent<CharacterData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        float dt = TimeHandler.deltaTime;
        sinceBlock += dt;
        if (counter < Cooldown())
        {
            counter += dt;
            if (counter >= Cooldown()) BlockRechargeAction?.Invoke();
        }
        if (data != null && data.input != null && data.input.shieldWasPressed)
        {
            data.input.shieldWasPressed = false;
            TryBlock();
        }
    }

    /// <summary>Blocks when the cooldown is over and the player is alive, not stunned and not silenced.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryBlock()
    {
        if (IsOnCD() || data.dead || data.isStunned || data.isSilenced) return;
        CallDoBlock(true, false, BlockTrigger.BlockTriggerType.Default);
    }

    public void CallDoBlock(bool firstBlock, bool dontSetCD = false, BlockTrigger.BlockTriggerType triggerType = BlockTrigger.BlockTriggerType.Default, Vector3 useBlockPos = default, bool onlyBlockEffects = false)
    {
        RPCA_DoBlock(firstBlock, dontSetCD, triggerType, useBlockPos, onlyBlockEffects);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsBlocking() => sinceBlock < BlockTime;

    public bool IsOnCD() => counter < Cooldown();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float Cooldown() => (cooldown + cdAdd) * cdMultiplier;

    /// <summary>Runs a block, and after a first one the extra blocks, one every <see cref="ExtraBlockDelay"/>.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoBlock(bool firstBlock, bool dontSetCD = false, BlockTrigger.BlockTriggerType triggerType = BlockTrigger.BlockTriggerType.Default, Vector3 useBlockPos = default, bool onlyBlockEffects = false)
    {
        int extra = firstBlock ? additionalBlocks : 0;
        StartCoroutine(IDoBlock(firstBlock, dontSetCD, triggerType, useBlockPos, onlyBlockEffects));
        if (extra > 0) StartCoroutine(ExtraBlocks(extra, triggerType));
    }

    private IEnumerator ExtraBlocks(int count, BlockTrigger.BlockTriggerType triggerType)
    {
        for (int i = 0; i < count; i++)
        {
            for (float t = 0f; t < ExtraBlockDelay; t += TimeHandler.deltaTime) yield return null;
            if (data.dead) yield break;
            RPCA_DoBlock(false, true, triggerType, Vector3.zero, false);
        }
    }

    /// <summary>The block itself: the delegates in order (the delaying ones first), cooldown, healing, push and spawned objects.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator IDoBlock(bool firstBlock, bool dontSetCD = false, BlockTrigger.BlockTriggerType triggerType = BlockTrigger.BlockTriggerType.Default, Vector3 useBlockPos = default, bool onlyBlockEffects = false)
    {
        blocksDone++;
        if (!onlyBlockEffects) sinceBlock = 0f;
        if (!dontSetCD) counter = 0f;
        if (firstBlock && FirstBlockActionThatDelaysOthers != null)
        {
            FirstBlockActionThatDelaysOthers(triggerType);
            yield return null;
        }
        if (SuperFirstBlockAction != null) SuperFirstBlockAction(triggerType);
        if (BlockActionEarly != null) BlockActionEarly(triggerType);
        if (BlockAction != null) BlockAction(triggerType);
        if (onlyBlockEffects) yield break;
        if (healing > 0f) data.healthHandler.Heal(healing);
        if (forceToAdd != 0f || forceToAddUp != 0f)
            data.healthHandler.TakeForce((Vector2)data.aimDirection * forceToAdd + Vector2.up * forceToAddUp, ForceMode2D.Impulse, true, true, 0f);
        Spawn();
    }

    /// <summary>Spawns the block's objects where the player stands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn()
    {
        foreach (var o in objectsToSpawn)
        {
            if (o == null) continue;
            var spawned = Instantiate(o, transform.position, Quaternion.identity);
            spawned.SetActive(true);
            var attack = spawned.GetComponent<SpawnedAttack>();
            if (attack != null) attack.spawner = data.player;
        }
    }

    /// <summary>A bullet hit the block.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void blocked(GameObject projectile, Vector3 forward, Vector3 hitPos)
    {
        if (BlockProjectileAction != null) BlockProjectileAction(projectile, forward, hitPos);
    }

    /// <summary>Back to the base block (the delegates stay).</summary>
    public void ResetStats()
    {
        cooldown = 4f;
        cdMultiplier = 1f;
        cdAdd = forceToAdd = forceToAddUp = healing = 0f;
        additionalBlocks = 0;
        objectsToSpawn.Clear();
        counter = sinceBlock = 100f;
    }
}
