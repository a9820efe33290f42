/*
 * Defines the Uzi card. SetupCard sets fixed gun stats, and OnAddCard attaches the UziLook skin to
 * the player. OnRemoveCard takes the skin off only when the last copy goes. GetOrAddComponent
 * returns an existing UziLook if there is one, so extra copies share a single skin rather than
 * stacking several.
 */
using LanroRex.Art;
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards
{
    public class Uzi : ChaosCard
    {
        public static CardInfo Card;

        protected override string GetTitle()
        {
            return "Uzi";
        }

        protected override string GetDescription()
        {
            return "A small submachine gun. Lots of tiny bullets, very fast.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<UziArt>("Uzi art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Rare;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.FirepowerYellow;
        }

        /// <summary>
        /// These stat lines are literal text and are not computed from the values in SetupCard, so
        /// changing a number there means editing the matching line here too.
        /// </summary>
        protected override CardInfoStat[] CardStats()
        {
            return new[]
            {
                Stat("ATKSPD", "+300%", true),
                Stat("Ammo", "+15", true),
                Stat("Bullet speed", "+75%", true),
                Stat("Damage", "-65%", false),
            };
        }

        public override void SetupCard(
            CardInfo cardInfo,
            Gun gun,
            ApplyCardStats cardStats,
            CharacterStatModifiers statModifiers)
        {
            // These are the card's own stat values, and the game combines them with the player's
            // other cards; the shown code does no arithmetic on them.
            gun.attackSpeed = .25f;
            gun.damage = .35f;
            gun.ammo = 15;
            gun.projectileSpeed = 1.75f;

            // little bullets, but not in a stream all one way
            gun.spread = .05f;
        }

        public override void OnAddCard(
            Player player,
            Gun gun,
            GunAmmo gunAmmo,
            CharacterData data,
            HealthHandler health,
            Gravity gravity,
            Block block,
            CharacterStatModifiers characterStats)
        {
            player.gameObject.GetOrAddComponent<UziLook>();
        }

        public override void OnRemoveCard(
            Player player,
            Gun gun,
            GunAmmo gunAmmo,
            CharacterData data,
            HealthHandler health,
            Gravity gravity,
            Block block,
            CharacterStatModifiers characterStats)
        {
            // The check is at most one, so the copy being removed counts as the last. With two
            // copies, removing one leaves the shared UziLook in place.
            if (Count(player, Card) <= 1)
            {
                Destroy(player.GetComponent<UziLook>());
            }
        }
    }
}
