/*
 * Card, off by default through GetEnabled, that shrinks its holder and makes each hit also deal a
 * share of the target's max HP. SetupCard sets the size, movement, bullet speed and health
 * multipliers. OnBulletHit adds 15% of the victim's max HP per copy held along the hit's damage
 * vector. ReadyAt allows this bonus at most once per shooter and victim pair every 0.25 s.
 */
using System.Collections.Generic;
using LanroRex.Art;
using RarityLib.Utils;
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards
{
    public class David : ChaosCard
    {
        public static CardInfo Card;

        /// <summary>The holder's size under David.</summary>
        public const float SizeMultiplier = 0.7f;

        /// <summary>Share of the victim's max HP added to each hit.</summary>
        public const float MaxHpShare = 0.15f;

        /// <summary>Per shooter-victim pair, so a burst does not stack the share per bullet.</summary>
        public const float PerTargetCooldown = 0.25f;

        /// <summary>
        /// Holds the Time.time at which each shooter and victim pair may receive the bonus again.
        /// </summary>
        private static readonly Dictionary<(int shooter, int victim), float> ReadyAt = new Dictionary<(int, int), float>();

        protected override string GetTitle() => "David";

        protected override string GetDescription() => "Secret combo! Your hits also deal 15% of the target's max HP.\n+3% damage per 1% of size you lose.";

        protected override GameObject GetCardArt() => CardArt.Template<DavidArt>("David art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;

        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;

        public override bool GetEnabled() => false;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Of max HP", "+15%", true),
            Stat("Damage", "+90%", true),
            Stat("Speed", "+60%", true),
            Stat("Bullet speed", "+25%", true),
            Stat("Size", "-30%", true),
            Stat("HP", "-25%", false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // Each multiplier matches its stat line: 0.7 for size -30%, 1.6 for speed +60%, 1.25
            // for bullet speed +25% and 0.75 for HP -25%.
            statModifiers.sizeMultiplier = SizeMultiplier;
            statModifiers.movementSpeed = 1.6f;
            gun.projectileSpeed = 1.25f;
            statModifiers.health = 0.75f;
        }

        /// <summary>Adds the share of the victim's max HP to a hit from a holder.</summary>
        internal static void OnBulletHit(Player victim, Player shooter, ref Vector2 damage)
        {
            // No bonus for self-hits or hits on teammates.
            if (shooter == null || victim == null || victim == shooter || victim.teamID == shooter.teamID)
            {
                return;
            }
            var count = ChaosCard.Count(shooter, Card);
            // The && is evaluated before the ||, so this returns when the shooter has no copy or
            // the pair is still cooling down.
            if (count == 0 || ReadyAt.TryGetValue((shooter.playerID, victim.playerID), out var ready) && Time.time < ready)
            {
                return;
            }
            // The cooldown starts on the hit that gets the bonus, so other bullets from the same
            // burst within 0.25 s deal only their normal damage.
            ReadyAt[(shooter.playerID, victim.playerID)] = Time.time + PerTargetCooldown;
            // Example: a victim with 100 max HP and a shooter with one copy gives 15, and two
            // copies give 30.
            var max = victim.data.maxHealth * MaxHpShare * count;
            // Adds along the direction of the damage vector, so (20, 0) becomes (35, 0). A zero
            // vector normalizes to zero, so nothing is added.
            damage += damage.normalized * max;
        }
    }
}
