using System.Collections.Generic;
using System.Reflection;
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
        /// Keeps the player's values and Light Blessed copies from before the card, so the postfix
        /// weakens only what this card changes.
        /// </summary>
        private static void Prefix(Player ___playerToUpgrade, out (int copies, Dictionary<FieldInfo, float> before) __state)
        {
            __state = (ChaosCard.Count(___playerToUpgrade, LightBlessed.Card), new Dictionary<FieldInfo, float>());
            if (__state.copies == 0)
            {
                return;
            }
            Gun gun = ___playerToUpgrade.data.weaponHandler != null ? ___playerToUpgrade.data.weaponHandler.gun : null;
            foreach (object target in new object[] { ___playerToUpgrade.data.stats, gun })
            {
                foreach (FieldInfo field in target == null ? new FieldInfo[0] : target.GetType().GetFields())
                {
                    if (field.FieldType == typeof(float))
                    {
                        __state.before[field] = (float)field.GetValue(target);
                    }
                }
            }
        }

        /// <summary>
        /// Runs after the game has applied a card's stats, so it adjusts the values those stats
        /// produced.
        /// </summary>
        private static void Postfix(Player ___playerToUpgrade, (int copies, Dictionary<FieldInfo, float> before) __state)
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
            // A new copy weakens the penalties already held by one more step, measured from the
            // baseline; any other card has only its own change weakened, measured from the values
            // before it.
            if (count > __state.copies)
            {
                resistance = LightBlessed.DebuffReduction;
                __state.before.Clear();
            }

            ReduceHarmful(player.data.stats, __state.before, resistance, "health", "movementSpeed", "jump", "size");
            Gun gun = player.data.weaponHandler != null ? player.data.weaponHandler.gun : null;
            ReduceHarmful(gun, __state.before, resistance, "damage", "attackSpeed", "reloadTime", "projectileSpeed", "knockback");
            ReducePositivePenalty(gun, __state.before, resistance, "spread"); // negative-good stat
        }

        // Harmful fields: above the value before for attackSpeed/reloadTime, below it for the rest
        // (1 without one); reduce only the harmful part but never push a value past it.
        private static void ReduceHarmful(object target, Dictionary<FieldInfo, float> before, float resistance, params string[] fields)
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
                float from = before.TryGetValue(field, out float old) ? old : 1f;
                // For these two fields a higher value is the penalty; for the others a lower one
                // is.
                bool overBad = fieldName == "attackSpeed" || fieldName == "reloadTime";
                if (overBad ? value > from : value < from)
                {
                    // Only the distance from the value before shrinks: with resistance 0.5,
                    // reloadTime 1 -> 1.4 becomes 1.2 and health 1 -> 0.8 becomes 0.9.
                    field.SetValue(target, overBad
                        ? from + (value - from) * (1f - resistance)
                        : from - (from - value) * (1f - resistance));
                }
            }
        }

        // Gun spread: 0 is neutral, positive means more spread, negative is a bonus - reduce only the
        // part added over the value before (0 without one).
        private static void ReducePositivePenalty(object target, Dictionary<FieldInfo, float> before, float resistance, params string[] fields)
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
                    float from = before.TryGetValue(field, out float old) ? old : 0f;
                    if (value > from)
                    {
                        // Only added spread shrinks: 0 -> 0.2 becomes 0.1 at resistance 0.5; less
                        // spread is kept.
                        field.SetValue(target, from + (value - from) * (1f - resistance));
                    }
                }
            }
        }
    }
}
