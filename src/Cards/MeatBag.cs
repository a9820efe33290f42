/*
 * A card that multiplies health by 4.33, block cooldown by 1.5 and damage by 0.67. It also tags
 * its holder with an empty MeatBagMono component, which other code checks through Has. Adding the
 * card uses GetOrAddComponent, so any number of copies give a single marker.
 */
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards
{
    public class MeatBag : ChaosCard
    {
        public static CardInfo Card;

        /// <summary>
        /// ×4.33 health is the +333% shown on the card.
        /// </summary>
        public const float HealthMultiplier = 4.33f;

        protected override string GetTitle() => "Meat Bag";
        protected override string GetDescription() => "Too heavy to push, too slow to block.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.MeatBagArt>("Meat Bag art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;
        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("HP", "+333%", true),
            Stat("Knockback", "Immune", true),
            Stat("Block cooldown", "+50%", false),
            Stat("Damage", "-33%", false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            statModifiers.health = HealthMultiplier;
            block.cdMultiplier = 1.5f;
            gun.damage = 0.67f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            player.gameObject.GetOrAddComponent<MeatBagMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // The marker is destroyed only when Count reports one copy or fewer; with two or more
            // it stays.
            if (ChaosCard.Count(player, Card) <= 1)
            {
                Object.Destroy(player.GetComponent<MeatBagMono>());
            }
        }

        internal static bool Has(Component c)
        {
            // True for any component whose GameObject carries the marker; null gives false.
            return c != null && c.GetComponent<MeatBagMono>() != null;
        }
    }

    // Marks a player who holds a Meat Bag.
    public class MeatBagMono : MonoBehaviour
    {
    }
}
