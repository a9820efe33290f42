/*
 * A legendary chaos card that raises health, damage and movement speed, shortens block cooldown,
 * and attaches an AchooMono to the player who takes it. Its public constants hold the tuning
 * values for the sneeze. Adding more copies reuses a single component, and removal keeps it until
 * the last copy is gone.
 */
using System;
using LanroRex.Art;
using UnityEngine;
using UnboundLib;

namespace LanroRex.Cards
{
    public class Achoo : ChaosCard
    {
        public static CardInfo Card;
        public const float Radius = 20f;
        public const float DpsMultiplier = 0.5f;
        public const float BoundaryPush = 320f;
        public const float SlamStun = 1f;
        public const float SlamDpsMultiplier = 0.5f;
        public const float ObjectSpeed = 45f;
        public const float ObjectSpin = 6f;
        public static readonly Color Spray = new Color(0.75f, 1f, 0.8f);

        protected override string GetTitle() => "Achoo!";
        protected override string GetDescription() => "Every block is a sneeze that blows away everything around you.";
        protected override GameObject GetCardArt()
        {
            return CardArt.Template<global::LanroRex.Art.AchooArt>("Achoo art");
        }
        protected override CardInfo.Rarity GetRarity() => ModdedRarity("Legendary", CardInfo.Rarity.Rare);
        protected override CardThemeColor.CardThemeColorType GetTheme() => GoldTheme;
        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("HP", "+200%", true),
            Stat("Damage", "+75%", true),
            Stat("Speed", "+50%", true),
            Stat("Block CD", "-40%", true),
            Stat("Sneeze", "50% DPS", true),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
            CharacterStatModifiers statModifiers, Block block)
        {
            // These are multipliers that match the stat text: 3 gives +200% HP, 1.75 gives +75%
            // damage, 1.5 gives +50% speed, and 0.6 gives a 40% shorter block cooldown.
            statModifiers.health = 3f;
            gun.damage = 1.75f;
            statModifiers.movementSpeed = 1.5f;
            block.cdMultiplier = 0.6f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // GetOrAddComponent keeps a single AchooMono per player however many copies are held.
            player.gameObject.GetOrAddComponent<AchooMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // The shared component is destroyed only when Count reports at most one copy; with two
            // or more it stays.
            if (Count(player, Card) <= 1)
                UnityEngine.Object.Destroy(player.GetComponent<AchooMono>());
        }
    }
}
