/*
 * Spawns a helper player for an owner through ModdingUtils' AI minion system, wearing the owner's
 * face, then turns it into a body that nothing controls. After the spawn, an RPC strips its AI,
 * sets its health and drops it from the player assigner. Meanwhile the spawning client holds it at
 * a chosen spot for PinTime seconds before passing it to the ready callback.
 */
using System;
using System.Collections;
using HarmonyLib;
using ModdingUtils.AIMinion.Extensions;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex
{
    public static class Minions
    {
        private const float PinTime = 0.6f;

        public static void Spawn(Player owner, int teamId, float maxHealth,
            Func<Vector3> where, Action<Player> ready)
        {
            PlayerFace face = OwnFace(owner);
            // The minion is created with its AI off and at the outside spawn location, and Pin
            // moves it to where() afterwards.
            ModdingUtils.AIMinion.AIMinionHandler.CreateAIWithStats(
                true,
                owner.playerID,
                teamId,
                PhotonNetwork.LocalPlayer.ActorNumber,
                ModdingUtils.AIMinion.AIMinionHandler.AISkill.NonLethal,
                ModdingUtils.AIMinion.AIMinionHandler.AIAggression.Normal,
                ModdingUtils.AIMinion.AIMinionHandler.AI.Off,
                customMaxHealth: maxHealth,
                spawnLocation: ModdingUtils.AIMinion.AIMinionHandler.SpawnLocation.Outside,
                eyeID: face != null ? face.eyeID : 0,
                eyeOffset: face != null ? face.eyeOffset : Vector2.zero,
                mouthID: face != null ? face.mouthID : 0,
                mouthOffset: face != null ? face.mouthOffset : Vector2.zero,
                detailID: face != null ? face.detailID : 0,
                detailOffset: face != null ? face.detailOffset : Vector2.zero,
                detail2ID: face != null ? face.detail2ID : 0,
                detail2Offset: face != null ? face.detail2Offset : Vector2.zero,
                addToPlayerArray: true,
                postSpawn: (minionId, actorId) =>
                {
                    Player minion = ModdingUtils.Utils.FindPlayer
                        .GetPlayerWithActorAndPlayerIDs(actorId, minionId);
                    if (minion == null)
                    {
                        LanroRex.Log.LogWarning(
                            $"Minion {minionId} not found after spawning");
                        return;
                    }

                    // The minion is found by the actor and player IDs given to postSpawn. The RPC
                    // carries its view ID so that receivers can find the same object.
                    NetworkingManager.RPC(typeof(Minions), nameof(RPCA_Ready),
                        minion.data.view.ViewID, maxHealth);
                    LanroRex.Instance.StartCoroutine(Pin(minion, where, ready));
                });
        }

        // Holds the minion at its spot for a moment before handing it over.
        private static IEnumerator Pin(Player minion, Func<Vector3> where, Action<Player> ready)
        {
            float elapsed = 0f;
            // The null test is Unity's, so the loop also stops if the minion's object is
            // destroyed. Because where() is called every frame, a moving target is followed.
            while (elapsed < PinTime && minion != null)
            {
                minion.transform.position = where();
                // Writing playerVel's velocity field by name and zeroing it every frame keeps the
                // minion from drifting off the spot.
                Traverse.Create(minion.data.playerVel).Field("velocity").SetValue(Vector2.zero);
                yield return null;
                elapsed += Time.deltaTime;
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
                // Offline, faces are indexed by the owner's player ID; online, slot 0 is used. Any
                // exception gives null, and Spawn then uses ID 0 and zero offsets for every
                // feature.
                return CharacterCreatorHandler.instance.selectedPlayerFaces[
                    PhotonNetwork.OfflineMode ? owner.playerID : 0];
            }
            catch (Exception)
            {
                return null;
            }
        }

        [UnboundRPC]
        private static void RPCA_Ready(int viewId, float maxHealth)
        {
            PhotonView view = PhotonView.Find(viewId);
            Player minion = view != null ? view.GetComponent<Player>() : null;
            if (minion == null)
            {
                return;
            }

            RemoveBrain(minion);

            minion.data.input.controlledElseWhere = true;
            // Both the maximum and the current health are set, so the minion starts full at the
            // requested value.
            minion.data.maxHealth = maxHealth;
            minion.data.health = maxHealth;
            PlayerAssigner.instance.players.Remove(minion.data);
        }

        private static void RemoveBrain(Player minion)
        {
            // Every MonoBehaviour on the minion and its children is checked by type name, inactive
            // ones included.
            foreach (MonoBehaviour component in minion.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (component.GetType().Name.StartsWith("PlayerAI")
                    && !(component is PlayerAPI))
                {
                    UnityEngine.Object.Destroy(component);
                }
            }
        }

        public static bool IsMinion(Player player) =>
            player != null && player.data.GetAdditionalData().isAIMinion;
    }
}
