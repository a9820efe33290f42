/*
 * Checks that the mod library's card calls really change a player: adding a card attaches its
 * behaviour component, and removing every card detaches it again, empties the card list and puts
 * each checked stat back to the values of an untouched second player from the same fresh host.
 */
using LanroRex.Cards;
using UnityEngine;
using Xunit;

namespace LanroRex.Tests
{
    /// <summary>The mod-library stand-ins doing the work the plug-in hands them.</summary>
    public class ModLibTests
    {
        [Fact]
        public void AddingACardPutsItsComponentOnThePlayerAndRemovingTakesItAway()
        {
            var players = Host.Fresh();
            ModdingUtils.Utils.Cards.instance.AddCardToPlayer(players[0], Bandages.Card);
            // The component is checked only after one engine step, so the test also covers work
            // done inside the frame loop.
            EngineLoop.Step();
            Assert.NotNull(players[0].GetComponent<BandagesMono>());
            ModdingUtils.Utils.Cards.instance.RemoveAllCardsFromPlayer(players[0]);
            EngineLoop.Step();
            Assert.Null(players[0].GetComponent<BandagesMono>());
            Assert.Empty(players[0].data.currentCards);
        }

        [Fact]
        public void RemovingEveryCardLeavesTheStatsOfAFreshPlayer()
        {
            var players = Host.Fresh();
            foreach (string title in new[] { "Troll Regeneration", "Second Wind", "Bandages", "Big Mag" }) Host.Give(players[0], title);
            // Run 2.5 s so the continuous cards act; a regeneration above 20 proves they took hold
            // before removal.
            EngineLoop.Run(2.5f);
            Assert.True(players[0].data.healthHandler.regeneration > 20f);
            ModdingUtils.Utils.Cards.instance.RemoveAllCardsFromPlayer(players[0]);
            EngineLoop.Run(0.1f);
            // players[1] was never given a card, so its numbers are the reference for a fresh
            // player.
            Player mine = players[0], fresh = players[1];
            Assert.Equal(fresh.data.healthHandler.regeneration, mine.data.healthHandler.regeneration, 3);
            Assert.Equal(fresh.data.maxHealth, mine.data.maxHealth, 3);
            Assert.Equal(fresh.data.stats.lifeSteal, mine.data.stats.lifeSteal, 3);
            Assert.Equal(fresh.data.weaponHandler.gun.GetComponentInChildren<GunAmmo>().maxAmmo, mine.data.weaponHandler.gun.GetComponentInChildren<GunAmmo>().maxAmmo);
        }
    }
}
