/*
 * Defines the Cane Magazine card: twelve extra rounds and faster bullets in exchange for a much
 * longer reload.
 */
using UnityEngine;
using UnboundLib.Cards;
using LanroRex.Art;

namespace LanroRex.Cards
{
    public class CaneMagazine : ChaosCard
    {
        public static CardInfo Card;

        protected override string GetTitle()
        {
            return "Cane Magazine";
        }

        protected override string GetDescription()
        {
            return "A huge magazine that takes ages to reload.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<CaneMagazineArt>("Cane Magazine art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Uncommon;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.TechWhite;
        }

        protected override CardInfoStat[] CardStats()
        {
            return new[]
            {
                Stat("Ammo", "+12", true),
                Stat("Bullet speed", "+25%", true),
                Stat("Reload time", "+125%", false),
            };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // ammo adds rounds, while the other two are multipliers: 1.25 gives +25% bullet speed
            // and 2.25 is shown as +125% reload time.
            gun.ammo = 12;
            gun.projectileSpeed = 1.25f;
            gun.reloadTime = 2.25f;
        }
    }
}
