/*
 * Defines the Vanish card and the tuning constants and stun color that other code reads. OnAddCard
 * attaches a VanishMono to the player, and OnRemoveCard destroys it only when the last copy is
 * taken off. OnPointEnd is a coroutine that takes the game mode handler. It resets every
 * VanishMono it finds by calling Reveal and then Disarm, so no player carries invisibility or an
 * armed stun into the next point.
 */
using LanroRex.Art;
using ModdingUtils.MonoBehaviours;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;

namespace LanroRex.Cards
{
    public class Vanish : ChaosCard
    {
        public static CardInfo Card;

        /// <summary>
        /// Seconds of invisibility after a block.
        /// </summary>
        public const float Duration = 2.5f;
        public const float Cooldown = 5f;
        /// <summary>
        /// A multiplier, so 2 doubles move speed, which the card shows as +100%.
        /// </summary>
        public const float MoveSpeedMultiplier = 2f;
        public const float StunTime = 1f;
        public static readonly Color StunColor =
            new Color(.7f, .3f, 1f);

        protected override string GetTitle()
        {
            return "Vanish";
        }

        protected override string GetDescription()
        {
            return "Block to turn invisible and faster. Shooting or getting hit reveals you. Your next bullet stuns.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<VanishArt>("Vanish art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Rare;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.EvilPurple;
        }

        /// <summary>
        /// These strings repeat Duration, MoveSpeedMultiplier, StunTime and Cooldown by hand, so
        /// changing a constant leaves its line here stale until it is edited as well.
        /// </summary>
        protected override CardInfoStat[] CardStats()
        {
            return new[]
            {
                Stat("Invisible", "2.5s", true),
                Stat("Speed", "+100%", true),
                Stat("Stun", "1s", true),
                Stat("Cooldown", "5s", false),
            };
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
            player.gameObject.GetOrAddComponent<VanishMono>();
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
            // Every copy shares one VanishMono, so it is removed only when the copy being taken
            // off is the last one.
            if (Count(player, Card) <= 1)
            {
                Destroy(player.GetComponent<VanishMono>());
            }
        }

        internal static System.Collections.IEnumerator OnPointEnd(
            IGameModeHandler gm)
        {
            // every point starts visible and unarmed
            foreach (VanishMono vanish in
                Object.FindObjectsOfType<VanishMono>())
            {
                vanish.Reveal();
                vanish.Disarm();
            }

            // Nothing is awaited, so the whole reset runs in the coroutine's first step.
            yield break;
        }
    }
}
