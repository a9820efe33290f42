/*
 * Instant curse that strips every card from every player, one player at a time, with a 0.2 s
 * real-time pause between players. Before the cards are removed, it clears the player state that
 * two other curses keep outside the card list: the Flesh blacklist entry and the Hubris store of
 * sealed cards. Because the Hubris store is forfeited rather than returned, Legendaries sealed by
 * Hubris are lost along with everything else.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LanroRex.Art;
using ModdingUtils.Utils;
using RarityLib.Utils;
using UnityEngine;

namespace LanroRex.Cards
{
    public class CurseOfOblivion : Curse
    {
        public static CardInfo Card;

        protected override string GetTitle() => "Curse of Oblivion";

        protected override string GetDescription() => "Everyone loses every card, this one included. Back to base stats.";

        protected override GameObject GetCardArt() => CardArt.Template<CurseOfOblivionArt>("Curse of Oblivion art");

        protected override CardInfo.Rarity GetRarity() => ChaosCard.ModdedRarity("Epic", CardInfo.Rarity.Rare);

        public override int Rounds => 0;

        public override bool Instant => true;

        public override string Code => "Ob";

        protected override IEnumerable<CardInfoStat> CurseStats()
        {
            yield return Stat("cards", "All");
            yield return Stat("Light Blessed", "Ignores");
        }

        public override IEnumerator AfterCast(List<Player> targets)
        {
            // Each player in turn loses every card and its objects, with a pause before the next one.
            foreach (Player player in PlayerManager.instance.players.ToList())
            {
                // Null card entries are left out of the log line.
                LanroRex.Log.LogInfo($"Curse of Oblivion: player {player.playerID} loses {string.Join(", ", player.data.currentCards.Where(c => c != null).Select(c => c.cardName))}");
                // Removes the revive blacklist that Curse of Flesh added, since that lives in the
                // player's stats rather than in the card list.
                CurseOfFlesh.Lift(player);
                // Drops the stored Hubris cards, so a later Reconcile has nothing to give back to
                // this player.
                CurseOfHubris.Forfeit(player);
                ModdingUtils.Utils.Cards.instance.RemoveAllCardsFromPlayer(player, true);
                yield return new WaitForSecondsRealtime(0.2f);
            }
        }
    }
}
