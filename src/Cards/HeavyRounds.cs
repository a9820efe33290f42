/*
 * A card whose SetupCard multiplies gun damage by 1.35 and projectile speed by 0.7, the +35% and
 * -30% shown among its stats.
 */
using UnityEngine;

namespace LanroRex.Cards
{
    // A straight damage-versus-speed trade.
    public class HeavyRounds : ChaosCard
    {
        public static CardInfo Card;
        public const float BulletSize = 1.5f;

        protected override string GetTitle() => "Heavy Rounds";
        protected override string GetDescription() => "Big, slow, painful bullets.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.HeavyRoundsArt>("Heavy Rounds art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;

        /// <summary>
        /// These entries are only display text for the card face. The values that change play are
        /// the ones assigned in SetupCard.
        /// </summary>
        protected override CardInfoStat[] CardStats() => new[]
        {
            ChaosCard.Stat("Damage", "+35%", true),
            ChaosCard.Stat("Bullet size", "+50%", true),
            ChaosCard.Stat("Bullet speed", "-30%", false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.damage = 1.35f;
            // A multiplier below 1 slows bullets: a projectile speed of 100 becomes 70.
            gun.projectileSpeed = 0.7f;
        }
    }
}
