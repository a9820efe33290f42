/*
 * Defines the Earthquake card's stats, its damage and HP multipliers and its quake tuning
 * constants, and attaches an EarthquakeMono to the player while a copy is held. OnAddCard uses
 * GetOrAddComponent, so extra copies share one component, and OnRemoveCard destroys it only when
 * Count reports at most one copy.
 */
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>Blocking raises gravity, and landing makes a quake that grows with the fall.</summary>
    public class Earthquake : ChaosCard
    {
        public static CardInfo Card;

        /// <summary>
        /// Window (4s), Cooldown (6s) and DpsMultiplier (2, shown as 200% DPS) match the card's
        /// stat lines.
        /// </summary>
        public const float Window = 4f;
        public const float Cooldown = 6f;
        public const float GravityMultiplier = 2f;
        public const float DpsMultiplier = 2f;
        public const float MinRadius = 2f;
        public const float MaxRadius = 14f;
        public const float RadiusPerFallUnit = 0.48f;
        public const float KnockUpSpeed = 40f;
        public const float ObjectForce = 2500f;
        public const float MaxObjectForce = 12000f;

        protected override string GetTitle() { return "Earthquake"; }
        protected override string GetDescription() { return "Block: +100% gravity, and landing makes a quake. Bigger fall, bigger quake.\n<color=#FFD24A>Combo with Gravity Dome</color>"; }
        protected override GameObject GetCardArt() { return CardArt.Template<Art.EarthquakeArt>("Earthquake art"); }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Uncommon; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.NatureBrown; }

        protected override CardInfoStat[] CardStats()
        {
            return new[]
            {
                Stat("Damage", "+25%", true),
                Stat("HP", "+25%", true),
                Stat("Quake", "200% DPS", true),
                Stat("Window", "4s", true),
                Stat("Cooldown", "6s", false),
            };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // The 1.25 multipliers are the +25% Damage and +25% HP lines.
            gun.damage = 1.25f;
            statModifiers.health = 1.25f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            Combos.MergeSoon(player);
            player.gameObject.GetOrAddComponent<EarthquakeMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Extra copies add no component, so the shared one stays until the count falls to one
            // or fewer.
            if (Count(player, Card) <= 1)
            {
                Object.Destroy(player.GetComponent<EarthquakeMono>());
            }
        }
    }
}
