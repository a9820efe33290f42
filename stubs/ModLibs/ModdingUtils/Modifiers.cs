// Stand-in for ModdingUtils.Extensions: the stat modifiers of ReversibleEffect and the per-player extra data.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ModdingUtils.Extensions
{
    /// <summary>Gun stats: each X_mult multiplies and each X_add adds to the gun's field X.</summary>
    public class GunStatModifier
    {
        public float damage_mult = 1f, attackSpeed_mult = 1f, projectileSpeed_mult = 1f, knockback_mult = 1f,
            percentageDamage_mult = 1f, size_mult = 1f, slow_mult = 1f, dmgMOnBounce_mult = 1f, speedMOnBounce_mult = 1f;
        public int numberOfProjectiles_add, bursts_add, reflects_add;
    }

    /// <summary>GunAmmo stats.</summary>
    public class GunAmmoStatModifier
    {
        public int maxAmmo_add, maxAmmo_mult = 1;
        public float reloadTimeMultiplier_mult = 1f;
    }

    /// <summary>CharacterData stats (numberOfJumps_add goes to CharacterData.jumps).</summary>
    public class CharacterDataModifier
    {
        public float maxHealth_mult = 1f;
        public int numberOfJumps_add;
    }

    /// <summary>CharacterStatModifiers stats.</summary>
    public class CharacterStatModifiersModifier
    {
        public float movementSpeed_mult = 1f, jump_mult = 1f, lifeSteal_add, lifeSteal_mult = 1f,
            secondsToTakeDamageOver_add, sizeMultiplier_mult = 1f;
    }

    /// <summary>Block stats.</summary>
    public class BlockModifier
    {
        public float cdMultiplier_mult = 1f, forceToAdd_mult = 1f, healing_mult = 1f;
        public int additionalBlocks_add;
    }

    /// <summary>Gravity stats.</summary>
    public class GravityModifier
    {
        public float gravityForce_mult = 1f;
    }

    /// <summary>HealthHandler stats (regen_mult scales HealthHandler.regeneration).</summary>
    public class HealthHandlerModifier
    {
        public float regen_mult = 1f;
    }

    /// <summary>Applies a modifier to its target (stat*mult + add) and takes it back ((stat - add) / mult), as recorded.</summary>
    internal static class StatDeltas
    {
        private static readonly Dictionary<string, string> Renamed = new Dictionary<string, string>
        {
            ["numberOfJumps"] = "jumps",
            ["regen"] = "regeneration",
        };

        /// <summary>Applies the modifier to the target and records each change (a ×0 as the value it took away). Fields the target lacks are skipped.</summary>
        internal static void Apply(object modifier, object target, List<(object, FieldInfo, double, double)> applied)
        {
            if (modifier == null || target == null) return;
            var changes = new Dictionary<string, (double mult, double add)>();
            foreach (FieldInfo f in modifier.GetType().GetFields())
            {
                int cut = f.Name.LastIndexOf('_');
                string stat = f.Name.Substring(0, cut);
                stat = Renamed.TryGetValue(stat, out string to) ? to : stat;
                var c = changes.TryGetValue(stat, out var old) ? old : (1d, 0d);
                double v = Convert.ToDouble(f.GetValue(modifier));
                changes[stat] = f.Name.EndsWith("_mult") ? (c.Item1 * v, c.Item2) : (c.Item1, c.Item2 + v);
            }
            foreach (var change in changes)
            {
                FieldInfo field = target.GetType().GetField(change.Key);
                if (field == null || (change.Value.mult == 1d && change.Value.add == 0d)) continue;
                double stat = Convert.ToDouble(field.GetValue(target));
                double now = stat * change.Value.mult + change.Value.add;
                if (field.FieldType == typeof(int)) now = Math.Round(now);
                field.SetValue(target, Convert.ChangeType(now, field.FieldType));
                // A ×0 cannot be divided out, so it is recorded as the change it made.
                applied.Add(change.Value.mult == 0d ? (target, field, 1d, now - stat) : (target, field, change.Value.mult, change.Value.add));
            }
        }

        /// <summary>Takes each recorded change back from targets that still exist: the adder subtracted, the multiplier divided out.</summary>
        internal static void Revert(List<(object target, FieldInfo field, double mult, double add)> applied)
        {
            foreach (var (target, field, mult, add) in applied)
            {
                if (target is UnityEngine.Object o && o == null) continue;
                double now = (Convert.ToDouble(field.GetValue(target)) - add) / mult;
                field.SetValue(target, Convert.ChangeType(field.FieldType == typeof(int) ? Math.Round(now) : now, field.FieldType));
            }
        }
    }

    /// <summary>Extra data ModdingUtils keeps per CharacterStatModifiers.</summary>
    public class CharacterStatModifiersAdditionalData
    {
        /// <summary>Cards in these categories are not dealt to the player.</summary>
        public List<CardCategory> blacklistedCategories = new List<CardCategory>();
    }

    public static class CharacterStatModifiersExtension
    {
        private static readonly ConditionalWeakTable<CharacterStatModifiers, CharacterStatModifiersAdditionalData> Data =
            new ConditionalWeakTable<CharacterStatModifiers, CharacterStatModifiersAdditionalData>();

        /// <summary>The player's extra data; made on first use, so it always exists.</summary>
        public static CharacterStatModifiersAdditionalData GetAdditionalData(this CharacterStatModifiers characterstats) =>
            Data.GetOrCreateValue(characterstats);
    }
}
