/*
 * Card definition for Jamais Vu. It sets multipliers for damage, move speed and block cooldown,
 * adds jumps, and attaches one BulletStopMono per player, which is removed with the last copy.
 * Window and Cooldown appear in the description text.
 */
using UnityEngine;
using UnboundLib;
using UnboundLib.Cards;

namespace LanroRex.Cards
{
    // Bullets that would hit the player freeze in mid-air, then fly back at whoever fired them.
    public class BulletStop : ChaosCard
    {
        public static CardInfo Card;
        public static readonly Color Green = new Color(0.25f, 1f, 0.45f);

        public const float Window = 0.75f;    // the bullet's freeze length
        public const float Cooldown = 5f;     // seconds before the next bullet may be caught

        protected override string GetTitle() => "Jamais Vu";
        protected override string GetDescription() => "Secret combo! Bullets that would hit you freeze " +
            $"in mid-air for {Window}s (each one restarts it),\nthen fly back at whoever fired them. " +
            $"{Cooldown}s cooldown.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.BulletStopArt>("Jamais Vu art");
        /// <summary>
        /// Asks ChaosCard.ModdedRarity for an "Epic" rarity, passing Rare as the fallback.
        /// </summary>
        protected override CardInfo.Rarity GetRarity() => ChaosCard.ModdedRarity("Epic", CardInfo.Rarity.Rare);
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.TechWhite;
        /// <summary>
        /// Overrides GetEnabled to return false; the other cards shown keep the base behaviour.
        /// </summary>
        public override bool GetEnabled() => false;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Damage", "+60%"),
            Stat("Move speed", "+50%"),
            Stat("Jumps", "+2"),
            Stat("Block CD", "-25%"),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
            CharacterStatModifiers statModifiers, Block block)
        {
            // These are multipliers: 1.6 matches the +60% damage stat and 1.5 matches the +50%
            // move speed.
            gun.damage = 1.6f;
            statModifiers.movementSpeed = 1.5f;
            // Set to 2 to match the +2 Jumps stat.
            statModifiers.numberOfJumps = 2;
            // Reuses Window (0.75) as the block cooldown multiplier, which is the -25% shown on
            // the card. Changing Window changes both the freeze length and this multiplier.
            block.cdMultiplier = Window;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Added only once, whatever the copy count.
            if (player.GetComponent<BulletStopMono>() == null)
                player.gameObject.AddComponent<BulletStopMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // The component is destroyed only when Count reports one copy or fewer.
            if (ChaosCard.Count(player, Card) <= 1)
            {
                var mono = player.GetComponent<BulletStopMono>();
                if (mono != null) UnityEngine.Object.Destroy(mono);
            }
        }
    }
}
