/*
 * A common card that sets health to 1.2x and movement speed to 1.1x and attaches one BandagesMono
 * per player. Wait (2 s) and Regen (0.10 of max HP per second) are public constants that match the
 * card's text. Copies share a single component, which is destroyed only when at most one copy is
 * counted.
 */
using UnityEngine;
using UnboundLib;
using UnboundLib.Cards;
using ModdingUtils.Extensions;

namespace LanroRex.Cards
{
    /// <summary>Standing still for two seconds without doing anything regens 10% max HP per second.</summary>
    public class Bandages : ChaosCard
    {
        public static CardInfo Card;

        public const float Wait = 2f;
        public const float Regen = 0.10f;

        protected override string GetTitle() => "Bandages";

        protected override string GetDescription() => "Stand still for 2s without shooting, blocking or getting hit to heal 10% of your max HP per second.";

        protected override GameObject GetCardArt() => CardArt.Template<Art.BandagesArt>("Bandages art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;

        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.PoisonGreen;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("HP", "+20%", positive: true),
            Stat("Move speed", "+10%", positive: true),
            Stat("Still 2s", "10% HP/s", positive: true)
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            statModifiers.health = 1.20f;
            statModifiers.movementSpeed = 1.10f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // GetOrAddComponent keeps a single component however many copies the player holds.
            player.gameObject.GetOrAddComponent<BandagesMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Extra copies keep the shared component alive; it goes once at most one copy remains
            // counted.
            if (Count(player, Card) <= 1) Object.Destroy(player.GetComponent<BandagesMono>());
        }
    }
}
