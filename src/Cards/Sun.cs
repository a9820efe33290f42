/*
 * A card that raises health and size at the cost of gravity and speed. It attaches a single
 * SunMono to the holder, however many copies are held. RadiusOf gives the aura's reach, scaled by
 * the player's current size relative to BaseScale.
 */
using LanroRex.Effects;
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards
{
    // A giant, lethal aura around the player that burns through walls.
    public class Sun : ChaosCard
    {
        public static CardInfo Card;

        /// <summary>
        /// The reach when the player's scale equals BaseScale.
        /// </summary>
        public const float Radius = 8;
        public const float HealthPerSecond = 0.1f;
        public const float Tick = 0.25f;

        public static readonly Color Light = new Color(1, 0.85f, 0.35f);

        /// <summary>
        /// Reference scale at which RadiusOf returns exactly Radius.
        /// </summary>
        public static readonly float BaseScale = 1.2f * Mathf.Pow(1.2f, 0.2f);

        protected override string GetTitle()
        {
            return "Sun";
        }

        protected override string GetDescription()
        {
            return "Everyone near you burns for 10% of your max HP per second, even through walls. Bigger sun, wider light.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<Art.SunArt>("Sun art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return ModdedRarity("Epic", CardInfo.Rarity.Rare);
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.DestructiveRed;
        }

        protected override CardInfoStat[] CardStats()
        {
            return new[]
            {
                Stat("HP", "+175%", positive: true),
                Stat("Size", "+30%", positive: true),
                Stat("Gravity", "+100%", positive: false),
                Stat("Speed", "-20%", positive: false),
            };
        }

        /// <summary>
        /// The stat text in CardStats repeats these four values, so a change to one should go with
        /// a change to the other.
        /// </summary>
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            statModifiers.health = 2.75f;
            statModifiers.sizeMultiplier = 1.3f;
            statModifiers.gravity = 2;
            statModifiers.movementSpeed = 0.8f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // GetOrAddComponent reuses an existing SunMono, so extra copies do not add a second
            // aura.
            player.gameObject.GetOrAddComponent<SunMono>(false);
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Only remove the aura along with the last copy of the card
            if (Count(player, Card) <= 1) Object.Destroy(player.GetComponent<SunMono>());
        }

        internal static float RadiusOf(Player player)
        {
            // Linear in the x scale: at localScale.x = BaseScale the result is 8, and at twice
            // that it is 16.
            return Radius * player.transform.localScale.x / BaseScale;
        }
    }
}
