using HarmonyLib;
using UnityEngine;
using ModdingUtils.RoundsEffects;

namespace LanroRex.Cards
{
    /// <summary>
    /// * Purges curses, new curses are blocked
    /// * Negative stat modifiers are 50% weaker per copy
    /// </summary>
    public class LightBlessed : ChaosCard
    {
        public static CardInfo Card;
        public const float DebuffReduction = 0.5f;

        protected override string GetTitle()
        {
            return "Light Blessed";
        }

        protected override string GetDescription()
        {
            return "Purges your curses. New curses can't affect you. Negative stat modifiers on you are 50% weaker.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<Art.LightBlessedArt>("Light Blessed art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Rare;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.MagicPink;
        }

        protected override CardInfoStat[] CardStats()
        {
            return new CardInfoStat[]
            {
                Stat("Curses", "Purged + blocked"),
                Stat("Debuffs", "-50%"),
            };
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Runs when the card is picked up, clearing curses already held.
            Effects.Curses.Purge(player);
        }

        internal static bool Has(Player player)
        {
            return ChaosCard.Count(player, Card) > 0;
        }
    }

    [HarmonyPatch(typeof(ApplyCardStats), "ApplyStats")]
    internal static class LightBlessedStatsPatch
    {
        /// <summary>
        /// Runs after the game has applied a card's stats, so it adjusts the values those stats
        /// produced.
        /// </summary>
        private static void Postfix(Player ___playerToUpgrade)
        {
            Player player = ___playerToUpgrade;
            int count = ChaosCard.Count(player, LightBlessed.Card);
            if (count == 0 || player == null || player.data == null)
            {
                return;
            }
            // Copies stack multiplicatively and never reach full immunity: 1 copy gives 0.5, 2
            // give 0.75, 3 give 0.875.
            float resistance = 1f - Mathf.Pow(1f - LightBlessed.DebuffReduction, count);

            ReduceHarmful(player.data.stats, resistance, "health", "movementSpeed", "jump", "size");
            Gun gun = player.data.weaponHandler != null ? player.data.weaponHandler.gun : null;
            ReduceHarmful(gun, resistance, "damage", "attackSpeed", "reloadTime", "projectileSpeed", "knockback");
            ReducePositivePenalty(gun, resistance, "spread"); // negative-good stat
        }

        // Harmful fields: above baseline for attackSpeed/reloadTime, below it for the rest;
        // reduce only the harmful part but never push a value past its baseline.
        private static void ReduceHarmful(object target, float resistance, params string[] fields)
        {
            if (target == null)
            {
                return;
            }
            foreach (string fieldName in fields)
            {
                System.Reflection.FieldInfo field = AccessTools.Field(target.GetType(), fieldName);
                // Fields that don't exist on the target or aren't floats are skipped without
                // error.
                if (field == null || field.FieldType != typeof(float))
                {
                    continue;
                }
                float value = (float)field.GetValue(target);
                // For these two fields a higher value is the penalty; for the others a lower one
                // is.
                bool overBad = fieldName == "attackSpeed" || fieldName == "reloadTime";
                if (overBad ? value > 1f : value < 1f)
                {
                    // Only the distance from 1 shrinks: with resistance 0.5, reloadTime 1.4
                    // becomes 1.2 and health 0.8 becomes 0.9.
                    field.SetValue(target, overBad
                        ? 1f + (value - 1f) * (1f - resistance)
                        : 1f - (1f - value) * (1f - resistance));
                }
            }
        }

        // Gun spread: 0 is neutral, positive means more spread, negative is a bonus - reduce only the positive part.
        private static void ReducePositivePenalty(object target, float resistance, params string[] fields)
        {
            if (target == null)
            {
                return;
            }
            foreach (string fieldName in fields)
            {
                System.Reflection.FieldInfo field = AccessTools.Field(target.GetType(), fieldName);
                if (field != null && field.FieldType == typeof(float))
                {
                    float value = (float)field.GetValue(target);
                    if (value > 0f)
                    {
                        // Only positive spread shrinks: 0.2 becomes 0.1 at resistance 0.5; zero or
                        // negative spread is kept.
                        field.SetValue(target, value * (1f - resistance));
                    }
                }
            }
        }
    }
}
