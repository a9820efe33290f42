/*
 * Defines a common card that doubles bullet speed and slows firing, done purely through gun stat
 * multipliers with no extra behaviour.
 */
using UnityEngine;
using ModdingUtils.RoundsEffects;

namespace LanroRex.Cards
{
    /// <summary>
    /// * Bullet speed doubled, slower ATKSPD -50%
    /// </summary>
    public class LongBarrel : ChaosCard
    {
        public static CardInfo Card;

        protected override string GetTitle()
        {
            return "Long Barrel";
        }

        protected override string GetDescription()
        {
            return "Much faster bullets, fired more slowly.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<Art.LongBarrelArt>("Long Barrel art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Common;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.FirepowerYellow;
        }

        protected override CardInfoStat[] CardStats()
        {
            return new CardInfoStat[]
            {
                Stat("Bullet speed", "+100%"),
                Stat("ATKSPD", "-50%", false),
            };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // 2 doubles projectile speed. For attackSpeed a higher value is the worse one, so the
            // 1.5 on the next line is the card's -50% ATKSPD penalty.
            gun.projectileSpeed = 2f;
            gun.attackSpeed = 1.5f;
        }
    }
}
