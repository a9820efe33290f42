using LanroRex.Art;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>
    /// Every bullet comes out its own colour and its own speed, between 30% and 300% of normal
    /// (log-uniform). Both are rolled off the shot's shared seed, so every peer agrees.
    /// </summary>
    public class DiscoRounds : ChaosCard
    {
        public static CardInfo Card;

        /// <summary>
        /// Shown on the card only; the patch's 0.3 * 10^roll gives this 0.3x to 3x range, so
        /// changing these alone does not change bullet speed.
        /// </summary>
        public const float MinSpeed = 0.3f;
        public const float MaxSpeed = 3f;

        protected override string GetTitle()
        {
            return "Disco Rounds";
        }

        protected override string GetDescription()
        {
            return "Every bullet gets a random color and speed.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<DiscoRoundsArt>("Disco Rounds art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Common;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.MagicPink;
        }

        protected override CardInfoStat[] CardStats()
        {
            return new[] { Stat("Damage", "+10%", true), Stat("Bullet speed", $"{MinSpeed * 100f:0}-{MaxSpeed * 100f:0}%", true) };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // Sets the gun's damage multiplier to 1.1 for +10%.
            gun.damage = 1.1f;
        }
    }
}
