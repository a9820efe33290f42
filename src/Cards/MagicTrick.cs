/*
 * Defines an uncommon card that cuts block cooldown, adds health and attaches a MagicTrickMono to
 * the player for the teleport on block. CooldownFor turns the copy count into the teleport
 * cooldown. Every copy shares one component, which is removed only with the last copy.
 */
using UnityEngine;
using UnboundLib;
using ModdingUtils.RoundsEffects;

namespace LanroRex.Cards
{
    /// <summary>
    /// * On block, you teleport to the mouse cursor, limited to a short distance
    /// * Block cooldown -20%, +20% Health
    /// * Each further copy halves the teleport cooldown
    /// </summary>
    public class MagicTrick : ChaosCard
    {
        public static CardInfo Card;
        public static readonly Color Purple = new Color(0.7f, 0.4f, 1f);
        public const float Cooldown = 6f;
        public const float Windup = 0.25f;
        public const float Range = 14f;

        // 6s x0.5 per stack over the first: 6 / 3 / 1.5
        internal static float CooldownFor(Player player)
        {
            // 1 copy gives 6s, 2 give 3s, 3 give 1.5s; zero copies is treated like one, giving 6s.
            return MagicTrick.Cooldown * Mathf.Pow(0.5f, Mathf.Max(0, ChaosCard.Count(player, MagicTrick.Card) - 1));
        }

        protected override string GetTitle()
        {
            return "Magic Trick";
        }

        protected override string GetDescription()
        {
            return "Blocking teleports you to your cursor, up to 14 units away, after a quick trick. Walls stop you.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<Art.MagicTrickArt>("Magic Trick art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Uncommon;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.MagicPink;
        }

        protected override CardInfoStat[] CardStats()
        {
            return new CardInfoStat[]
            {
                Stat("on block", "Teleport"),
                Stat("Block CD", "-20%"),
                Stat("HP", "+20%"),
                Stat("Cooldown", "6s", false),
            };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            // Multipliers: 0.8 block cooldown for "-20%", 1.2 health for "+20%".
            block.cdMultiplier = 0.8f;
            statModifiers.health = 1.2f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // GetOrAddComponent keeps a single component however many copies are added.
            player.gameObject.GetOrAddComponent<MagicTrickMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Destroyed only when Count reports at most one copy; with more copies, the shared
            // component stays.
            if (ChaosCard.Count(player, Card) <= 1)
            {
                Destroy(player.GetComponent<MagicTrickMono>());
            }
        }
    }
}
