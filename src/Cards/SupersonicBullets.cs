/*
 * Defines the Supersonic Bullets card: its title, description, art, rarity, theme and stat lines,
 * and the gun values it sets when taken.
 */
using UnityEngine;
using LanroRex.Art;

namespace LanroRex.Cards
{
    public class SupersonicBullets : ChaosCard
    {
        public static CardInfo Card;

        protected override string GetTitle() => "Supersonic Bullets";

        protected override string GetDescription() => "Bullets break the sound barrier, fly perfectly straight and bounce twice.";

        protected override GameObject GetCardArt() => CardArt.Template<SupersonicBulletsArt>("Supersonic Bullets art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;

        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.TechWhite;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Bullet speed", "+200%"),
            Stat("Bounces", "+2"),
            Stat("Bullet drop", "None"),
            Stat("Damage", "+20%"),
            Stat("ATKSPD", "-75%", positive: false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // These values match the stat lines: speed 3 shows as +200% and damage 1.2 as +20%.
            // Reflects 2 gives the two bounces, gravity 0 removes bullet drop, and attack speed
            // 1.75 is listed as -75% ATKSPD.
            gun.projectileSpeed = 3f;
            gun.reflects = 2;
            gun.gravity = 0f;
            gun.damage = 1.2f;
            gun.attackSpeed = 1.75f;
        }
    }
}
