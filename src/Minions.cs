using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using ModdingUtils.AIMinion;
using ModdingUtils.AIMinion.Extensions;
using ModdingUtils.Utils;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex;

/// <summary>Spawns computerized minions without their brain, so they never act on their own.
/// The minion is pinned where it spawns for a moment before it is let go.</summary>
public static class Minions
{
    /// <summary>
    /// Time in seconds that the minion is held on its spawn spot.
    /// </summary>
    private const float PinTime = 0.6f;

    /// <param name="ready">Runs once the minion has been held on its spawn spot.</param>
    public static void Spawn(Player owner, int teamId, float maxHealth,
        Func<Vector3> where, Action<Player> ready = null)
    {
        // When the face is null, every face id and offset below falls back to 0 or zero.
        var face = OwnFace(owner);
        AIMinionHandler.CreateAIWithStats(
            isAIMinion: true,
            minionPlayerID: owner.playerID,
            teamID: teamId,
            playerSpawnerID: PhotonNetwork.LocalPlayer.ActorNumber,
            skill: AIMinionHandler.AISkill.Medium,
            aggression: AIMinionHandler.AIAggression.Passive,
            AI: AIMinionHandler.AI.Passive,
            setHP: maxHealth,
            blockModifier: null,
            gunAmmoStatModifier: null,
            gunStatModifier: null,
            characterStatModifiersModifier: null,
            gravityModifier: null,
            ignoreCards: null,
            applyCardsToPlayer: null,
            AIOnSpawner: false,
            SpawnMode: AIMinionHandler.SpawnLocation.NearArea,

            spawnerEyeID: face != null ? face.eyeID : 0,
            spawnerEyeOffset: face != null ? face.eyeOffset : Vector2.zero,
            spawnerMouthID: face != null ? face.mouthID : 0,
            spawnerMouthOffset: face != null ? face.mouthOffset : Vector2.zero,
            spawnerDetailID: face != null ? face.detailID : 0,
            spawnerDetailOffset: face != null ? face.detailOffset : Vector2.zero,
            spawnerDetail2ID: face != null ? face.detail2ID : 0,
            spawnerDetail2Offset: face != null ? face.detail2Offset : Vector2.zero,

            invokeOnPlayerDiesAfterRevive: true,
            extraCode: null,
            AIStuffAfterInstantiation: (minionId, actorId) =>
            {
                var minion = FindPlayer.GetPlayerWithActorAndPlayerIDs(actorId, minionId);
                if (minion == null)
                {
                    LanroRex.Log.LogWarning($"Minion {minionId} not found after spawning");
                    return;
                }
                // The view ID is sent instead of the Player, so each client finds the minion
                // through its own PhotonView. maxHealth goes with it because RPCA_Ready overwrites
                // the handler's health.
                NetworkingManager.RPC(typeof(Minions), nameof(RPCA_Ready), minion.data.view.ViewID, maxHealth);
                (LanroRex.Instance as MonoBehaviour).StartCoroutine(Pin(minion, where, ready));
            });
    }

    /// <summary>Holds the minion on its spawn spot for a moment, then lets it go.</summary>
    private static IEnumerator Pin(Player minion, Func<Vector3> where, Action<Player> ready)
    {
        float t = 0f;
        // The loop stops early if the minion is destroyed, and then ready never runs.
        while (t < PinTime && minion != null)
        {
            minion.transform.position = where();
            // Velocity is reached by reflection. It is cleared every frame so no speed builds up
            // while the position is forced.
            Traverse.Create(minion.data.playerVel).Field("velocity").SetValue(Vector2.zero);
            yield return null;
            // Time is counted after the yield, so the minion is pinned for at least one frame.
            t += Time.deltaTime;
        }
        if (minion != null)
        {
            ready?.Invoke(minion);
        }
    }

    private static PlayerFace OwnFace(Player owner)
    {
        try
        {
            var faces = CharacterCreatorHandler.instance.selectedPlayerFaces;
            // In offline mode each local player has a face slot at its playerID. Online, slot 0 is
            // used.
            return faces[PhotonNetwork.OfflineMode ? owner.playerID : 0];
        }
        catch (Exception)
        {
            return null;
        }
    }

    [UnboundRPC]
    private static void RPCA_Ready(int viewId, float maxHealth)
    {
        var view = PhotonView.Find(viewId);
        var minion = view != null ? view.GetComponent<Player>() : null;
        if (minion == null)
        {
            return;
        }
        // From here on the pack's own scripts drive it
        RemoveBrain(minion);
        minion.data.input.controlledElseWhere = true;
        // Servants fight on the player's base lifespan, not whatever the handler gave them
        minion.data.maxHealth = maxHealth;
        // Health is set to full after the maximum is changed.
        minion.data.health = maxHealth;
        Sizes.Match(minion, Sizes.ScaleFor(100f, 1f));
        // Kept out of player selection
        PlayerAssigner.instance.players.Remove(minion.data);
    }

    /// <summary>Strips the handler's behaviours (but not its PlayerAPI, which keeps the
    /// minion counted among players).</summary>
    private static void RemoveBrain(Player minion)
    {
        foreach (var mb in minion.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // Behaviours are matched by type-name prefix, and inactive children are included.
            if (mb.GetType().Name.StartsWith("PlayerAI") && !(mb is PlayerAPI))
            {
                // Destroy is deferred until the end of the frame.
                UnityEngine.Object.Destroy(mb);
            }
        }
    }

    public static bool IsMinion(Player player) =>
        player != null && player.data.GetAdditionalData().isAIMinion;
}
