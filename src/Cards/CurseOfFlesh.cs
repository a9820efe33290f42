/*
 * Takes away revives from whoever holds this curse and keeps revive cards out of their picks. Hold
 * sets both respawn counters to zero and adds one shared category to the player's blacklisted
 * categories. ReviveCategory builds that category the first time it is needed and tags every card
 * whose stat modifiers grant a respawn. Lift takes the category back off a player's blacklist, and
 * does nothing if the category was never built.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CardChoiceSpawnUniqueCardPatch.CustomCategories;
using LanroRex.Art;
using ModdingUtils.Extensions;
using UnboundLib.Utils;
using UnityEngine;

namespace LanroRex.Cards
{
    public class CurseOfFlesh : Curse
    {
        public static CardInfo Card;

        /// <summary>
        /// Null until the first Hold, which is why Lift checks it before removing anything.
        /// </summary>
        private static CardCategory _revive;

        protected override string GetTitle() => "Curse of Flesh";

        protected override string GetDescription() => "Everyone loses their revives. Revive cards stop showing up.";

        protected override GameObject GetCardArt() => CardArt.Template<CurseOfFleshArt>("Curse of Flesh art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;

        public override int Rounds => 0;

        public override string Code => "Fl";

        protected override IEnumerable<CardInfoStat> CurseStats()
        {
            yield return Stat("revives", "No");
        }

        public override void Hold(Player player)
        {
            // Both counters are zeroed so that the revive total and the revives still left in this
            // life both come out empty.
            player.data.stats.respawns = 0;
            player.data.stats.remainingRespawns = 0;
            var blacklist = player.data.stats.GetAdditionalData().blacklistedCategories;
            var category = ReviveCategory();
            // Checked so that calling Hold again for the same player does not add the category to
            // the blacklist a second time.
            if (!blacklist.Contains(category))
            {
                blacklist.Add(category);
            }
        }

        /// <summary>Lift the mark from a player.</summary>
        internal static void Lift(Player player)
        {
            if (_revive != null)
            {
                player.data.stats.GetAdditionalData().blacklistedCategories.Remove(_revive);
            }
        }

        /// <summary>The Revive category, created once. Every card whose stats carry a revive gets filed under it.</summary>
        private static CardCategory ReviveCategory()
        {
            if (_revive != null)
            {
                return _revive;
            }
            // Built only once, so the scan of the card pool below also runs only once.
            _revive = CustomCardCategories.instance.CardCategory("TeltelinRevive");
            foreach (CardInfo c in CardManager.cards.Values.Select(card => card.cardInfo))
            {
                // Skips null entries, and cards already tagged so the category is never listed
                // twice on one card.
                if (c == null || c.categories.Contains(_revive))
                {
                    continue;
                }
                // The true argument includes inactive children, so a respawn modifier on a
                // disabled child object still marks the card.
                if (c.GetComponentsInChildren<CharacterStatModifiers>(true).Any(s => s.respawns > 0))
                {
                    // Builds a new array with the category appended rather than changing the
                    // existing array in place.
                    c.categories = c.categories.Concat(new[] { _revive }).ToArray();
                }
            }
            return _revive;
        }
    }
}
