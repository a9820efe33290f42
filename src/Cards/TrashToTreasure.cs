/*
 * A card that grows a player's damage, movement speed and max health by 4% for each Common card
 * they hold, the card itself included. Apply removes every TrashToTreasureBonus on the player and,
 * when the card is still held, adds a fresh one built from the current Common count, so repeated
 * calls replace the bonus rather than stack it. It runs two frames after the card is added, two
 * frames after any pick reported to Picked, at point start and half a second into each round.
 * Removing the last copy reverts the bonus.
 */
using System.Collections;
using LanroRex.Effects;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>
    /// The stat bonus behind Trash to Treasure. It is kept through picks (flagged KeepsThroughPicks).
    /// </summary>
    public class TrashToTreasureBonus : RoundBonus
    {
        public override bool KeepsThroughPicks => true;
    }

    public class TrashToTreasure : ChaosCard
    {
        public static CardInfo Card;

        /// <summary>Bonus per owned Common.</summary>
        public const float PerCommon = 0.04f;

        protected override string GetTitle() => "Trash to Treasure";

        protected override string GetDescription() =>
            "The more Common cards you hold, the stronger you get. This card counts as one.";

        protected override GameObject GetCardArt() => CardArt.Template<Art.TrashToTreasureArt>("Trash to Treasure art");

        protected override CardInfoStat[] CardStats()
        {
            return new[]
            {
                Stat("DMG per Common", "+4%"),
                Stat("Speed per Common", "+4%"),
                Stat("ATKSPD per Common", "+4%"),
                Stat("HP per Common", "+4%"),
            };
        }

        /// <summary>
        /// Being Common, every copy is also counted by CommonsOf.
        /// </summary>
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.NatureBrown;

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health,
            Gravity gravity, Block block, CharacterStatModifiers characterStats)
            => LanroRex.Instance.ExecuteAfterFrames(2, () => Apply(player));

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health,
            Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // The bonus is reverted only when Count reports at most one copy.
            if (Count(player, Card) <= 1) RemoveBonus(player);
        }

        // Re-reads every deck half a second into the round.
        internal static IEnumerator OnRoundStart(IGameModeHandler gm)
        {
            LanroRex.Instance.ExecuteAfterSeconds(0.5f, ApplyAll);
            yield break;
        }

        internal static IEnumerator OnPointStart(IGameModeHandler gm)
        {
            // Point starts re-read the decks at once.
            ApplyAll();
            yield break;
        }

        private static void ApplyAll()
        {
            // Only players holding the card get a bonus.
            foreach (Player player in PlayerManager.instance.players)
                if (Count(player, Card) > 0) Apply(player);
        }

        /// <summary>Someone picked a card: re-read their deck a couple of frames later.</summary>
        internal static void Picked(Player picker)
        {
            if (picker == null) return;
            LanroRex.Instance.ExecuteAfterFrames(2, () =>
            {
                // The player and the card are checked again after the delay, as either may be gone
                // by then.
                if (picker != null && Count(picker, Card) > 0) Apply(picker);
            });
        }

        internal static int CommonsOf(Player player)
            => player.data.currentCards.FindAll(c => c != null && c.rarity == CardInfo.Rarity.Common).Count;

        private static void RemoveBonus(Player player)
        {
            // Every bonus is reverted before being destroyed, so none is left applied.
            foreach (var old in player.GetComponents<TrashToTreasureBonus>()) { old.Revert(); Destroy(old); }
        }

        private static void Apply(Player player)
        {
            if (player == null) return;
            RemoveBonus(player);
            int copies = Count(player, Card);
            // Nothing more is added once no copy is held.
            if (copies == 0) return;

            int commons = CommonsOf(player);
            // Only the Common count sets the multiplier: 5 Commons give 1.2, so attack speed's
            // multiplier is 1 / 1.2, about 0.833.
            float m = 1f + PerCommon * commons;

            var bonus = player.gameObject.AddComponent<TrashToTreasureBonus>();
            bonus.gunStatModifier.damage_mult = m;
            bonus.gunStatModifier.attackSpeed_mult = 1f / m;
            bonus.characterStatModifiersModifier.movementSpeed_mult = m;
            bonus.characterDataModifier.maxHealth_mult = m;
            LanroRex.Log.LogInfo($"Trash to Treasure: player {player.playerID} has {commons} Commons, {copies} copies -> +{m - 1f:P0}");
        }
    }
}
