/*
 * Adds 10% damage, 10% move speed and one ammo. SpeedFor turns the player's move speed into a
 * bullet speed multiplier for other code to apply.
 */
using LanroRex.Effects;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>
    /// Tailwind: bullets fly faster in proportion to how fast you are.
    /// </summary>
    public class Tailwind : ChaosCard
    {
        public static CardInfo Card;
        public const float BulletSpeedPerSpeed = 0.5f;

        protected override string GetTitle() => "Tailwind";

        protected override string GetDescription() => "Your bullet speed scales with your move speed.";

        protected override GameObject GetCardArt() => CardArt.Template<Art.TailwindArt>("Tailwind art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;

        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.ColdBlue;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Damage", "+10%", true),
            Stat("Speed", "+10%", true),
            Stat("Ammo", "+1", true)
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.damage = 1.1f;
            gun.ammo = 1;
            statModifiers.movementSpeed = 1.1f;
        }

        internal static float SpeedFor(Player player)
        {
            // Players without the card get a neutral 1.
            if (Count(player, Card) == 0)
            {
                return 1f;
            }
            // Only move speed above 1 counts, at half weight; a speed of 1.5 gives 1 + 0.5 × 0.5 =
            // 1.25, and speeds of 1 or below give 1. Extra copies do not raise it.
            return 1f + Mathf.Max(0f, Guardrails.MoveSpeed(player) - 1f) * BulletSpeedPerSpeed;
        }
    }
}
