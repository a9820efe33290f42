/*
 * Defines the Call of the Void card and the death hook that carries its effect. Adding the card
 * puts an empty CallOfTheVoidMono marker on the player, and removing the last copy destroys it. A
 * Harmony prefix on HealthHandler.RPCA_Die_Phoenix checks for that marker and, for a living player
 * in play, spawns a SingularityHole at the player's position. The hole is given a condition that
 * stays true while the player's health handler reports it is respawning.
 */
using HarmonyLib;
using UnityEngine;
using UnboundLib;
using RarityLib.Utils;
using UnboundLib.Cards;
using LanroRex.Art;
using TeltelinHazards.Content;

namespace LanroRex.Cards
{
    public class CallOfTheVoid : ChaosCard
    {
        public static CardInfo Card;

        public const float MaxDuration = 6f;

        protected override string GetTitle()
        {
            return "Call of the Void";
        }

        protected override string GetDescription()
        {
            return "Every time you revive, a black hole opens where you fell until you're back.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<CallOfTheVoidArt>("Call of the Void art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return ModdedRarity("Epic", CardInfo.Rarity.Rare);
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.EvilPurple;
        }

        protected override CardInfoStat[] CardStats()
        {
            return new[]
            {
                Stat("Revive", "+1", true),
                Stat("Damage", "+75%", true),
                Stat("Speed", "+40%", true),
                Stat("HP", "-60%", false),
            };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // Besides the extra revive, 1.75, 1.4 and 0.4 are multipliers for the displayed +75%
            // damage, +40% speed and -60% HP.
            statModifiers.respawns = 1;
            gun.damage = 1.75f;
            statModifiers.movementSpeed = 1.4f;
            statModifiers.health = 0.4f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // GetOrAddComponent keeps a single marker however many copies are added.
            player.gameObject.GetOrAddComponent<CallOfTheVoidMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // The marker is destroyed only when Count reports at most one copy; with more, the
            // remaining copies still need it.
            if (Count(player, Card) <= 1)
            {
                Object.Destroy(player.GetComponent<CallOfTheVoidMono>());
            }
        }
    }

    /// <summary>
    /// Empty marker: its presence on the player object is what the death patch checks.
    /// </summary>
    public class CallOfTheVoidMono : MonoBehaviour
    {
    }

    // A reviving death with the card equipped opens a black hole where the player fell,
    // which lasts until the player is back.
    [HarmonyPatch(typeof(HealthHandler), "RPCA_Die_Phoenix")]
    internal static class CallOfTheVoidDeathPatch
    {
        /// <summary>
        /// As a prefix it runs before the revive-death RPC, so player.data.dead still shows the
        /// state from before this death.
        /// </summary>
        private static void Prefix(HealthHandler __instance)
        {
            try
            {
                if (__instance.GetComponent<CallOfTheVoidMono>() == null)
                {
                    return;
                }
                Player player = __instance.GetComponent<Player>();
                // A death for a player not in play or already dead opens no hole.
                if (player == null || !player.data.isPlaying || player.data.dead)
                {
                    return;
                }
                LanroRex.Log.LogInfo($"Call of the Void: player {player.playerID} opens a black hole");
                // Captured for the lambda the hole keeps; once the handler is destroyed it
                // compares equal to null and the condition turns false.
                HealthHandler health = __instance;
                new GameObject("Call of the Void").AddComponent<SingularityHole>()
                    .InitUntil(player, player.transform.position, () => health != null && health.isRespawning);
            }
            catch (System.Exception error)
            {
                // Errors are logged and swallowed, so an exception here does not stop the death
                // RPC from running.
                LanroRex.Log.LogError($"Call of the Void: {error}");
            }
        }
    }
}
