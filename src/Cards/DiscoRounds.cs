/*
 * Declares the Disco Rounds card: its stat text, a +20% damage multiplier, and the MinSpeed and
 * MaxSpeed bounds that the text shows as 60-300%; the random color and speed for each bullet are
 * not applied in this class.
 */
namespace LanroRex.Cards
{
    /// <summary>Each bullet gets a random color and speed.</summary>
    public class DiscoRounds : ChaosCard
    {
        public static CardInfo Card;

        /// <summary>
        /// Bullet speed multiplier bounds; 0.6 and 3 match the "60-300%" stat line.
        /// </summary>
        public const float MinSpeed = 0.6f;
        public const float MaxSpeed = 3f;

        protected override string GetTitle() { return "Disco Rounds"; }
        protected override string GetDescription() { return "Every bullet gets a random color and speed."; }
        protected override UnityEngine.GameObject GetCardArt() { return CardArt.Template<global::LanroRex.Art.DiscoRoundsArt>("Disco Rounds art"); }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Common; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.MagicPink; }

        protected override CardInfoStat[] CardStats()
        {
            return new[]
            {
                Stat("Damage", "+20%", true),
                Stat("Bullet speed", "60-300%", true),
            };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.damage = 1.2f;
        }
    }
}
