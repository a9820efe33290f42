using UnityEngine;
using ModdingUtils.RoundsEffects;

namespace LanroRex.Cards
{
    /// <summary>
    /// * One more bullet per shot, slightly delayed behind the first
    /// * +3 ammo, 30% less damage
    /// 
    /// The little sister always follows, trying her best.
    /// </summary>
    public class LittleSister : ChaosCard
    {
        public static CardInfo Card;
        /// <summary>
        /// Smallest gap allowed between the two bullets of a burst.
        /// </summary>
        public const float BurstDelay = 0.1f;

        protected override string GetTitle()
        {
            return "The Little Sister";
        }

        protected override string GetDescription()
        {
            return "She always follows: every shot fires one more bullet right behind it.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<Art.LittleSisterArt>("The Little Sister art");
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
                Stat("Burst", "+1 bullet"),
                Stat("Ammo", "+3"),
                Stat("Damage", "-30%", false),
            };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.bursts = 1; // +1 burst: the second bullet follows the first right away
            // Adds 3 rounds to the magazine.
            gun.ammo = 3;
            gun.damage = 0.7f; // two bullets balancing their damage without the need of both being 50% less
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // These floors act on the live gun, so there is at least one extra bullet spaced at
            // least 0.1s apart even if other cards set lower values. Larger values are kept.
            if (gun.bursts < 1)
            {
                gun.bursts = 1;
            }
            if (gun.timeBetweenBullets < BurstDelay)
            {
                gun.timeBetweenBullets = BurstDelay;
            }
        }
    }
}
