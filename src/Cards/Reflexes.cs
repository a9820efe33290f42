/*
 * Boosts damage, speed and jumps at a cost in health, and gives each holder one ReflexesMono
 * companion. OnAddCard adds a companion only if the player lacks one of that exact type.
 * OnRemoveCard destroys it when at most one copy is counted. OnPointStart re-arms every companion
 * found in the scene.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using LanroRex.Effects;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;

namespace LanroRex.Cards
{
    public class Reflexes : ChaosCard
    {
        public static CardInfo Card;

        // The dodge window in seconds, and the card's cooldown.
        public const float Window = 0.5f;
        /// <summary>
        /// Cooldown also feeds the card face, truncated to int, so 8f shows as 8s.
        /// </summary>
        public const float Cooldown = 8f;

        protected override string GetTitle() => "Déjà Vu";
        protected override string GetDescription() => "You dodge the first bullet that would hit you, and every bullet for 0.5s after it. Each dodge restarts the 0.5s.\n<color=#FFD24A>Combo with Shield-o-matic</color>";
        protected override GameObject GetCardArt() => CardArt.Template<Art.ReflexesArt>("Deja Vu art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.TechWhite;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Damage", "+40%", true),
            Stat("Move speed", "+30%", true),
            Stat("Jumps", "+2", true),
            Stat("Cooldown", $"{(int)Cooldown}s", false),
            Stat("HP", "-20%", false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // Multipliers: 1.4 is +40% damage, 1.3 is +30% move speed and 0.8 is -20% HP.
            gun.damage = 1.4f;
            statModifiers.movementSpeed = 1.3f;
            statModifiers.numberOfJumps = 2;
            statModifiers.health = 0.8f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Only an exact type match counts, so a subclass from another card doesn't count and
            // the player still gets a plain companion. Extra copies add none.
            if (!HasExact(player))
            {
                player.gameObject.AddComponent<ReflexesMono>();
            }
            Combos.MergeSoon(player);
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // The last copy takes its companion along; subclasses of it belong to other cards.
            if (Count(player, Card) <= 1)
                foreach (var mono in player.GetComponents<ReflexesMono>())
                    if (mono.GetType() == typeof(ReflexesMono))
                        Object.Destroy(mono);
        }

        static bool HasExact(Player player)
        {
            foreach (var mono in player.GetComponents<ReflexesMono>())
                if (mono.GetType() == typeof(ReflexesMono)) return true;
            return false;
        }

        // Every companion is re-armed at the start of a point.
        internal static IEnumerator OnPointStart(IGameModeHandler gm)
        {
            // FindObjectsOfType also returns subclass instances, so other cards' companions are
            // re-armed too. It finds only active objects.
            foreach (var mono in Object.FindObjectsOfType<ReflexesMono>())
                mono.Rearm();
            // There is nothing to wait for, so the coroutine finishes on its first step.
            yield break;
        }
    }
}
