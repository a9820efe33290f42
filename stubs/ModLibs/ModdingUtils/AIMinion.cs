// Stand-in for ModdingUtils.AIMinion: spawning AI minion players, and the per-player minion data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ModdingUtils.AIMinion.Extensions;
using ModdingUtils.Extensions;
using ModdingUtils.Utils;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace ModdingUtils.AIMinion
{
    /// <summary>
    /// Spawns minions: real players on a team, with a face, stats, cards and (unless Passive) the game's bot brain.
    /// A minion spawned while no game mode runs is active at once; one spawned during a game waits, switched
    /// off, until the next battle starts (unless taken off its spawner's minion list before that).
    /// </summary>
    public static class AIMinionHandler
    {
        public enum AISkill { Normal, Medium }
        public enum AIAggression { Normal, Passive }
        public enum AI { Default, Passive, Average }
        public enum SpawnLocation { NearArea, Center_Random }

        private static bool _hooked;

        public static void CreateAIWithStats(bool isAIMinion, int minionPlayerID, int teamID, int playerSpawnerID,
            AISkill skill = AISkill.Normal, AIAggression aggression = AIAggression.Normal, AI AI = AI.Default, float? setHP = null,
            BlockModifier blockModifier = null, GunAmmoStatModifier gunAmmoStatModifier = null, GunStatModifier gunStatModifier = null,
            CharacterStatModifiersModifier characterStatModifiersModifier = null, GravityModifier gravityModifier = null,
            List<Type> ignoreCards = null, List<CardInfo> applyCardsToPlayer = null, bool AIOnSpawner = false,
            SpawnLocation SpawnMode = SpawnLocation.NearArea,
            int spawnerEyeID = 0, Vector2 spawnerEyeOffset = default, int spawnerMouthID = 0, Vector2 spawnerMouthOffset = default,
            int spawnerDetailID = 0, Vector2 spawnerDetailOffset = default, int spawnerDetail2ID = 0, Vector2 spawnerDetail2Offset = default,
            bool invokeOnPlayerDiesAfterRevive = false, Func<int, int, IEnumerator> extraCode = null,
            Action<int, int> AIStuffAfterInstantiation = null)
        {
            if (!_hooked)
            {
                _hooked = true;
                GameModeManager.AddHook(GameModeHooks.HookBattleStart, ActivateWaiting);
            }
            Player spawner = PlayerManager.instance != null ? PlayerManager.instance.players.Find(p => p != null && p.playerID == minionPlayerID) : null;
            Vector3 at = SpawnMode == SpawnLocation.NearArea && spawner != null
                ? spawner.transform.position + (Vector3)(UnityEngine.Random.insideUnitCircle * 3f)
                : new Vector3(UnityEngine.Random.Range(-10f, 10f), UnityEngine.Random.Range(-2f, 8f), 0f);
            int id = GetNextMinionID();
            Player minion = PlayerAssigner.instance != null ? PlayerAssigner.instance.CreatePlayer(teamID, at) : PlayerManager.CreatePlayer(teamID, at);
            minion.playerID = id;
            minion.gameObject.name = "AIMinion_" + id;
            var faces = CharacterCreatorHandler.instance != null ? CharacterCreatorHandler.instance.selectedPlayerFaces : null;
            if (faces != null && id >= 0 && id < faces.Length)
            {
                faces[id] = new PlayerFace
                {
                    eyeID = spawnerEyeID, eyeOffset = spawnerEyeOffset, mouthID = spawnerMouthID, mouthOffset = spawnerMouthOffset,
                    detailID = spawnerDetailID, detailOffset = spawnerDetailOffset, detail2ID = spawnerDetail2ID, detail2Offset = spawnerDetail2Offset,
                };
            }
            if (setHP.HasValue) minion.data.maxHealth = minion.data.health = setHP.Value;
            var applied = new List<(object, System.Reflection.FieldInfo, double, double)>();
            Gun gun = minion.data.weaponHandler.gun;
            StatDeltas.Apply(gunStatModifier, gun, applied);
            StatDeltas.Apply(gunAmmoStatModifier, gun.GetComponentInChildren<GunAmmo>(true), applied);
            StatDeltas.Apply(characterStatModifiersModifier, minion.data.stats, applied);
            StatDeltas.Apply(blockModifier, minion.data.block, applied);
            StatDeltas.Apply(gravityModifier, minion.GetComponent<Gravity>(), applied);
            foreach (CardInfo card in applyCardsToPlayer ?? new List<CardInfo>())
            {
                if (ignoreCards == null || !ignoreCards.Any(t => card.GetComponent(t) != null)) Cards.instance.AddCardToPlayer(minion, card, false, "", 0f, 0f, true);
            }
            minion.data.playerActions.Device = new InControl.InputDevice { Name = "Bot" };
            minion.gameObject.AddComponent<PlayerAPI>();
            if (AI != AI.Passive) minion.gameObject.AddComponent<PlayerAIBot>();
            if (GM_ArmsRace.instance != null) minion.data.isPlaying = GM_ArmsRace.instance.battleOngoing;
            bool activeNow = GameModeManager.CurrentHandler == null || (GM_Test.instance != null && GM_Test.instance.gameObject.activeInHierarchy);
            NetworkingManager.RPC(typeof(AIMinionHandler), nameof(RPCA_SetupAI), minion.data.view.ViewID, minionPlayerID, activeNow, isAIMinion);
            int actor = minion.data.view.OwnerActorNr;
            AIStuffAfterInstantiation?.Invoke(id, actor);
            if (extraCode != null) spawner?.StartCoroutine(extraCode(id, actor));
        }

        /// <summary>The next free player id (one above every player's).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetNextMinionID()
        {
            var players = PlayerManager.instance != null ? PlayerManager.instance.players : new List<Player>();
            return players.Where(p => p != null).Select(p => p.playerID + 1).DefaultIfEmpty(0).Max();
        }

        /// <summary>
        /// On every client: marks the player as a minion of its spawner (on the spawner's minion list); one
        /// not active now is switched off and out of the player list until the next battle.
        /// </summary>
        [UnboundRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RPCA_SetupAI(int viewID, int spawnerPlayerID, bool activeNow, bool isAIMinion)
        {
            var view = Photon.Pun.PhotonView.Find(viewID);
            Player minion = view != null ? view.GetComponent<Player>() : null;
            if (minion == null) return;
            minion.data.GetAdditionalData().isAIMinion = isAIMinion;
            Player spawner = PlayerManager.instance.players.Find(p => p != null && p.playerID == spawnerPlayerID);
            if (spawner != null) spawner.data.GetAdditionalData().minions.Add(minion);
            if (!activeNow)
            {
                PlayerManager.instance.players.Remove(minion);
                minion.gameObject.SetActive(false);
            }
        }

        /// <summary>Battle start: minions still waiting on their spawner's list come into play.</summary>
        private static IEnumerator ActivateWaiting(IGameModeHandler gm)
        {
            foreach (Player spawner in PlayerManager.instance.players.ToList())
            {
                if (spawner == null) continue;
                foreach (Player minion in spawner.data.GetAdditionalData().minions.Where(m => m != null && !m.gameObject.activeSelf))
                {
                    minion.gameObject.SetActive(true);
                    minion.data.isPlaying = true;
                    if (!PlayerManager.instance.players.Contains(minion)) PlayerManager.instance.players.Add(minion);
                }
            }
            yield break;
        }
    }
}

namespace ModdingUtils.AIMinion.Extensions
{
    /// <summary>Extra data ModdingUtils keeps per CharacterData.</summary>
    public class CharacterDataAdditionalData
    {
        public bool isAIMinion;
        public List<Player> minions = new List<Player>();
        public List<Player> oldMinions = new List<Player>();
    }

    public static class CharacterDataExtension
    {
        private static readonly ConditionalWeakTable<CharacterData, CharacterDataAdditionalData> Data =
            new ConditionalWeakTable<CharacterData, CharacterDataAdditionalData>();

        /// <summary>The player's extra data; made on first use, so it always exists.</summary>
        public static CharacterDataAdditionalData GetAdditionalData(this CharacterData data) => Data.GetOrCreateValue(data);
    }
}
