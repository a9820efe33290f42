/*
 * Curse aimed at the player with the highest estimated DPS, applied as a WeaknessMalus round bonus
 * whose damage multiplier is 0.5 raised to the number of copies held. Apply always reverts and
 * destroys any earlier malus before adding a new one, so running it again does not stack.
 * OnRoundStart runs Apply for every player, and in sandbox mode OnAddCard runs it two frames after
 * the card is added.
 */
using System.Collections;
using System.Collections.Generic;
using LanroRex.Art;
using LanroRex.Effects;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;

namespace LanroRex.Cards
{
    public class CurseOfWeakness : Curse
    {
        public static CardInfo Card;

        /// <summary>-50% per curse; stacked afflictions compound multiplicatively.</summary>
        public const float DamageMultiplier = 0.5f;

        protected override string GetTitle() => "Curse of Weakness";

        protected override string GetDescription() => "Whoever has the highest DPS deals 50% less damage, after all their bonuses.";

        protected override GameObject GetCardArt() => CardArt.Template<CurseWeaknessArt>("Curse of Weakness art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;

        public override string Code => "We";

        protected override IEnumerable<CardInfoStat> CurseStats()
        {
            yield return Stat("damage", "-50%");
        }

        public override float Score(Player player) => PlayerDps.Estimate(player);

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            base.OnAddCard(player, gun, gunAmmo, data, health, gravity, block, characterStats);
            // Outside sandbox, the malus is only set at round start.
            if (TestTools.InSandbox)
            {
                // Let the drawn card's own stats land first.
                LanroRex.Instance.ExecuteAfterFrames(2, () => Apply(player));
            }
        }

        internal static IEnumerator OnRoundStart(IGameModeHandler gm)
        {
            foreach (var player in PlayerManager.instance.players)
            {
                Apply(player);
            }
            yield break;
        }

        private static void Apply(Player player)
        {
            // Revert comes before Destroy so that the old modifier is undone before its component
            // goes away.
            var existing = player.GetComponent<WeaknessMalus>();
            if (existing != null)
            {
                existing.Revert();
                Object.Destroy(existing);
            }
            // A count of 0 leaves the player with no malus at all, which is how losing the curse
            // clears it.
            var count = ChaosCard.Count(player, Card);
            if (count > 0)
            {
                // Example: two copies give 0.5², a damage multiplier of 0.25.
                player.gameObject.AddComponent<WeaknessMalus>().gunStatModifier.damage_mult = Mathf.Pow(DamageMultiplier, count);
            }
        }
    }

    /// <summary>The round bonus that carries the malus.</summary>
    public class WeaknessMalus : RoundBonus
    {
    }
}
