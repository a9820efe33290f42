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
            EngineLoop.Step();
            Assert.NotNull(players[0].GetComponent<BandagesMono>());
            ModdingUtils.Utils.Cards.instance.RemoveAllCardsFromPlayer(players[0]);
            EngineLoop.Step();
            Assert.Null(players[0].GetComponent<BandagesMono>());
            Assert.Empty(players[0].data.currentCards);
        }
    }
}
