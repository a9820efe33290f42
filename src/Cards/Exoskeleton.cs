/*
 * Defines the Exoskeleton card: its stat changes, and a per-player ExoskeletonMono that runs the
 * shield. At each point start the hook flags every such component for a full refill. The component
 * stays until the last copy of the card is removed.
 */
using System.Collections;
using System.Collections.Generic;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;

namespace LanroRex.Cards
{
    // A shield worth 150% max HP, refilled fully at the start of every fight. After 4s out of
    // damage it slowly refills over 6s - taking a hit resets that clock.
    public class Exoskeleton : ChaosCard
    {
        public static CardInfo Card;
        /// <summary>
        /// The shield cap is max health times this value, and ExoskeletonMono reads both timing
        /// constants.
        /// </summary>
        public const float ShieldShare = 1.5f;
        public const float RegenDelay = 4f;
        public const float RegenTime = 6f;

        protected override string GetTitle() => "Exoskeleton";

        protected override string GetDescription() => "Every fight starts with a shield worth 150% of your max HP. 4s without damage and it refills over 6s.";

        protected override GameObject GetCardArt() => CardArt.Template<Art.ExoskeletonArt>("Exoskeleton art");

        protected override CardInfo.Rarity GetRarity() => ChaosCard.ModdedRarity("Epic", CardInfo.Rarity.Rare);

        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.TechWhite;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Shield", "150% HP"),
            Stat("Damage", "+25%"),
            Stat("Reload time", "-25%"),
            Stat("Block CD", "+20%", positive: false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            // These multipliers match the listed stats: 1.25 for +25% damage, 0.75 for -25% reload
            // time and 1.2 for +20% block cooldown.
            gun.damage = 1.25f;
            gun.reloadTime = 0.75f;
            block.cdMultiplier = 1.2f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            player.gameObject.GetOrAddComponent<ExoskeletonMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // The component is destroyed only when this is the player's last copy, so dropping one
            // of several copies keeps the shield running.
            if (ChaosCard.Count(player, Card) <= 1)
            {
                Destroy(player.GetComponent<ExoskeletonMono>());
            }
        }

        internal static IEnumerator OnPointStart(IGameModeHandler gm)
        {
            // Fill only sets a flag. The shield is actually filled in the component's next Update,
            // once the player is alive.
            foreach (ExoskeletonMono exo in FindObjectsOfType<ExoskeletonMono>())
            {
                exo.Fill();
            }
            yield break;
        }
    }
}
