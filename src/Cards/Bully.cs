/*
 * Defines the Bully card, which gives +50% health and +10% size and supplies Multiplier, a damage
 * factor that grows with the shooter's max-health lead over a target.
 */
using UnityEngine;
using UnboundLib.Cards;
using RarityLib.Utils;
using LanroRex.Art;

namespace LanroRex.Cards
{
    // HP-proportional damage: +1% damage per 10 max HP over the target, capped at +300%.
    public class Bully : ChaosCard
    {
        public static CardInfo Card;

        public const float HpPerPercent = 10f;
        /// <summary>
        /// Cap on the bonus fraction of a single copy, so +300% per copy.
        /// </summary>
        public const float MaxBonus = 3f;

        protected override string GetTitle()
        {
            return "Bully";
        }

        protected override string GetDescription()
        {
            return "+1% damage per 10 max HP you have over your target (up to +300%).";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<BullyArt>("Bully art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Uncommon;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.NatureBrown;
        }

        protected override CardInfoStat[] CardStats()
        {
            return new[]
            {
                Stat("Vs less HP", "+1%/10 HP", true),
                Stat("HP", "+50%", true),
                Stat("Size", "+10%", false),
            };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // These are multipliers matching the shown stats: 1.5 gives +50% health and 1.1 gives
            // +10% size.
            statModifiers.health = 1.5f;
            statModifiers.sizeMultiplier = 1.1f;
        }

        // Only an HP lead over the target counts; each copy adds the same bonus.
        internal static float Multiplier(Player shooter, Player target, int copies)
        {
            // Example: shooter 600 max HP, target 200 gives a delta of 400, so 400 / 10 / 100 =
            // 0.4, a factor of 1.4 with one copy and 1.8 with two.
            float delta = shooter.data.maxHealth - target.data.maxHealth;
            if (delta <= 0f || copies == 0)
            {
                return 1f;
            }
            // The cap applies before multiplying by copies, so two copies at the cap give 1 + 3 ×
            // 2 = 7.
            return 1f + Mathf.Min(MaxBonus, delta / HpPerPercent / 100f) * copies;
        }
    }
}
