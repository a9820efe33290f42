/*
 * Keeps a per-game tally of taxes for each player and turns it into a TaxCollectorBonus on all
 * stats. When a player picks a non-curse card of Rare rarity or rarer, every holder on another
 * team gains taxes equal to their copy count. Harmony patches on both pick paths revert game-long
 * bonuses before the pick and call AfterPick after it. AfterPick reapplies the picker's own bonus,
 * notifies TrashToTreasure, then taxes opponents. Holders are reapplied half a second after round
 * start, and the tally is cleared at game start.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using LanroRex.Art;
using LanroRex.Effects;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;

namespace LanroRex.Cards
{
    public class TaxCollector : ChaosCard
    {
        public static CardInfo Card;

        public const float PerTax = 0.06f;
        /// <summary>
        /// The key is playerID and the value is the running tax count; copies are counted at the
        /// moment of each taxed pick.
        /// </summary>
        private static readonly Dictionary<int, int> Taxes = new Dictionary<int, int>(); // player id -> tax count

        protected override string GetTitle() => "Tax Collector";

        protected override string GetDescription() => "When an opponent picks a Rare or better card, all your stats go up by 6% for the rest of the game, from the next round.";

        protected override GameObject GetCardArt() => CardArt.Template<TaxCollectorArt>("Tax Collector art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;

        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Per enemy Rare+ pick", "+6% all", true)
        };

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // The bonus component is removed only when at most one copy remains counted.
            if (Count(player, Card) <= 1)
            {
                Object.Destroy(player.GetComponent<TaxCollectorBonus>());
            }
        }

        internal static IEnumerator OnGameStart(IGameModeHandler gm)
        {
            // Both the tally and the live bonuses are cleared so taxes never carry into a new
            // game.
            Taxes.Clear();
            RoundBonus.ClearAll<TaxCollectorBonus>();
            yield break;
        }

        internal static IEnumerator OnRoundStart(IGameModeHandler gm)
        {
            // Holders are reapplied from a callback 0.5 s after the round-start handler, not
            // inside it.
            LanroRex.Instance.ExecuteAfterSeconds(0.5f, () =>
            {
                foreach (Player player in PlayerManager.instance.players)
                {
                    if (Count(player, Card) > 0)
                    {
                        Apply(player);
                    }
                }
            });
            yield break;
        }

        private static void Apply(Player player)
        {
            var mono = player.GetComponent<TaxCollectorBonus>();
            if (mono != null)
            {
                // The old bonus is reverted and destroyed first, so each Apply replaces the bonus
                // rather than stacking on it.
                mono.Revert();
                Object.Destroy(mono);
            }
            int taxes = Taxes.TryGetValue(player.playerID, out int count) ? count : 0;
            // With no taxes the old bonus is already gone and nothing new is added.
            if (taxes == 0)
            {
                return;
            }
            // Three taxes give 0.06 × 3 = 0.18, which the log shows as +18%.
            StrengthInNumbers.AllStats<TaxCollectorBonus>(player, PerTax * taxes, true);
            LanroRex.Log.LogInfo($"Tax Collector: player {player.playerID}, {taxes} taxes -> +{PerTax * taxes:P0}");
        }

        private static bool RareOrBetter(CardInfo card)
        {
            float rare = RarityLib.Utils.RarityUtils.GetRarityData(CardInfo.Rarity.Rare).relativeRarity;
            // A card counts when its relativeRarity is at or below Rare's; the 0.0001 margin lets
            // Rare itself match despite float rounding.
            return RarityLib.Utils.RarityUtils.GetRarityData(card.rarity).relativeRarity <= rare + 0.0001f;
        }

        internal static void AfterPick(Player picker, CardInfo card)
        {
            if (picker == null)
            {
                return;
            }
            if (Count(picker, Card) > 0)
            {
                // The bonus was reverted by the pick prefix, so it is rebuilt here even when
                // nothing taxable was picked.
                Apply(picker); // takes revert; own picks never tax
            }
            TrashToTreasure.Picked(picker);
            Picked(picker, card);
        }

        private static void Picked(Player picker, CardInfo card)
        {
            // Curses and cards below Rare add no taxes.
            if (picker == null || card == null || Curses.Of(card) != null || !RareOrBetter(card))
            {
                return;
            }
            foreach (Player player in PlayerManager.instance.players)
            {
                int taxes = Count(player, Card);
                // Holders on the picker's team are skipped, and that includes the picker.
                if (taxes == 0 || player.teamID == picker.teamID)
                {
                    continue;
                }
                // Each qualifying pick adds the holder's copy count; with 2 copies, two enemy Rare
                // picks make 4 taxes.
                Taxes[player.playerID] = (Taxes.TryGetValue(player.playerID, out int n) ? n : 0) + taxes;
                LanroRex.Log.LogInfo($"Tax Collector: player {picker.playerID} picked {card.cardName}, player {player.playerID} now has {Taxes[player.playerID]} taxes");
                // Active holders get the new bonus at once; inactive ones wait for the next
                // OnRoundStart.
                if (player.gameObject.activeInHierarchy)
                {
                    Apply(player); // mid round, next round otherwise
                }
            }
        }
    }

    /// <summary>Tax Collector's stat bonus; it is kept through card picks.</summary>
    public class TaxCollectorBonus : RoundBonus
    {
        public override bool KeepsThroughPicks { get { return true; } }
    }

    [HarmonyPatch(typeof(ApplyCardStats), "RPCA_Pick")]
    internal static class TaxCollectorPickPatch
    {
        private static Player Find(int actor)
        {
            // Matches the Photon owner actor number and returns null when no player matches.
            return PlayerManager.instance.players.Find(p => p.data.view.OwnerActorNr == actor);
        }

        private static void Prefix(int[] actorIDs)
        {
            foreach (int actor in actorIDs)
            {
                // The prefix runs before the game applies the pick, so game-long bonuses are
                // lifted first.
                RoundBonus.RevertGameLong(Find(actor));
            }
        }

        private static void Postfix(ApplyCardStats __instance, int[] actorIDs)
        {
            // The picked card is read as the sourceCard of the CardInfo on the pick object.
            CardInfo card = __instance.GetComponent<CardInfo>().sourceCard;
            foreach (int actor in actorIDs)
            {
                // AfterPick returns at once for a null player.
                TaxCollector.AfterPick(Find(actor), card); // snapshot took back + own taxes reapply
            }
        }
    }

    [HarmonyPatch(typeof(ApplyCardStats), "OFFLINE_Pick")]
    internal static class TaxCollectorOfflinePickPatch
    {
        private static void Prefix(Player[] players)
        {
            foreach (Player player in players)
            {
                RoundBonus.RevertGameLong(player);
            }
        }

        private static void Postfix(ApplyCardStats __instance, Player[] players)
        {
            CardInfo card = __instance.GetComponent<CardInfo>().sourceCard;
            foreach (Player player in players)
            {
                TaxCollector.AfterPick(player, card);
            }
        }
    }
}
