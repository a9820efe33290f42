/*
 * A stat-only card: it applies multipliers of 0.75 to size, 1.4 to movement speed and 0.85 to
 * health, matching its listed -25%, +40% and -15%. It adds no components or hooks.
 */
using UnityEngine;

namespace LanroRex.Cards
{
    // Smaller, faster, fragile.
    public class Featherweight : ChaosCard
    {
        public static CardInfo Card;

        protected override string GetTitle() => "Featherweight";

        protected override string GetDescription() => "Smaller and faster, but fragile.";

        protected override GameObject GetCardArt() => CardArt.Template<Art.FeatherweightArt>("Featherweight art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;

        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.TechWhite;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Size", "-25%"),
            Stat("Speed", "+40%"),
            Stat("HP", "-15%", positive: false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            statModifiers.sizeMultiplier = 0.75f;
            statModifiers.movementSpeed = 1.4f;
            statModifiers.health = 0.85f;
        }
    }
}
