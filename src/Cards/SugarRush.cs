/*
 * Gives each holder a timed burst at the start of every fight, on top of a permanent health cut
 * set in SetupCard. OnBattleStart, and a delayed call in the sandbox, both lead to StartRush.
 * StartRush replaces any running SugarRushBonus with a new one whose multipliers compound per copy
 * and which expires Duration seconds later. The bonus component itself handles expiry and the
 * visual trail.
 */
using System.Collections;
using LanroRex.Effects;
using ModdingUtils.Extensions;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LanroRex.Cards
{
    public class SugarRush : ChaosCard
    {
        public static CardInfo Card;

        /// <summary>
        /// Seconds the rush lasts, turned into an absolute end time on the bonus.
        /// </summary>
        public const float Duration = 10;
        /// <summary>
        /// Applied through SetupCard as a permanent health multiplier, separate from the timed
        /// bonus.
        /// </summary>
        public const float HealthMultiplier = 0.8f;

        protected override string GetTitle()
        {
            return "Sugar Rush";
        }

        protected override string GetDescription()
        {
            return "For the first 10s of every fight, you're on a sugar rush.\n" +
                   "<color=#FFD24A>Combo with Spring Boots + Momentum</color>";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<Art.SugarRushArt>("Sugar Rush art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Common;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.NatureBrown;
        }

        protected override CardInfoStat[] CardStats()
        {
            return new[]
            {
                Stat("Speed", "+25%", positive: true),
                Stat("ATKSPD", "+25%", positive: true),
                Stat("Jump", "+25%", positive: true),
                Stat("Reload", "-25%", positive: true),
                Stat("Block CD", "-25%", positive: true),
                Stat("HP", "-20%", positive: false),
            };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            statModifiers.health = HealthMultiplier;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            if (TestTools.InSandbox)
            {
                // The sandbox never starts a round, so there is no round start to wait for
                LanroRex.Instance.ExecuteAfterFrames(2, () => StartRush(player));
            }

            // Called on every add, whether in the sandbox or not.
            Combos.MergeSoon(player);
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // With several copies the running bonus is left in place, and its values are
            // recalculated at the next StartRush.
            if (Count(player, Card) <= 1) Object.Destroy(player.GetComponent<SugarRushBonus>());
        }

        /// <summary>
        /// Runs synchronously over all players and ends at once. Each holder's window restarts even
        /// if a previous one was still running.
        /// </summary>
        internal static IEnumerator OnBattleStart(IGameModeHandler gm)
        {
            // A fresh window for everyone with the card, at the start of every fight
            foreach (var player in PlayerManager.instance.players)
            {
                if (Count(player, Card) > 0) StartRush(player);
            }
            yield break;
        }

        private static void StartRush(Player player)
        {
            if (player == null) return;

            var old = player.GetComponent<SugarRushBonus>();
            if (old != null)
            {
                old.Revert();
                // DestroyImmediate, unlike Destroy, removes the old component before the new one
                // is added, so a later GetComponent in the same frame cannot return the stale one.
                Object.DestroyImmediate(old);
            }

            // Clamped to one so that a zero count still yields a full single-copy rush.
            int copies = Mathf.Max(1, Count(player, Card));
            var bonus = player.gameObject.AddComponent<SugarRushBonus>();
            bonus.endsAt = Time.time + Duration;
            // Factors compound per copy: with 2 copies, attack speed is ×0.64, movement and jump
            // are ×1.5625, and reload and block cooldown are ×0.5625.
            bonus.gunStatModifier.attackSpeed_mult = Mathf.Pow(0.8f, copies);
            bonus.characterStatModifiersModifier.movementSpeed_mult = Mathf.Pow(1.25f, copies);
            bonus.characterStatModifiersModifier.jump_mult = Mathf.Pow(1.25f, copies);
            bonus.gunAmmoStatModifier.reloadTimeMultiplier_mult = Mathf.Pow(0.75f, copies);
            bonus.blockModifier.cdMultiplier_mult = Mathf.Pow(0.75f, copies);
        }
    }
}
