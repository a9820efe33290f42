using System.Linq;
using LanroRex.Cards;
using LanroRex.Effects;
using UnityEngine;
using Xunit;

namespace LanroRex.Tests
{
    /// <summary>The host-game stand-in reached the way the game reaches the plug-in: a shot and its hit.</summary>
    public class GameTests
    {
        [Fact]
        public void ABulletFliesWithItsSeedAndTakesTheOtherPlayersHealth()
        {
            var players = Host.Fresh(sandbox: true);
            bool seeded = false;
            // Stops after 300 steps or once player 1 drops below max health. seeded is latched
            // with |=, so a seeded bullet that was destroyed before the hit still counts.
            for (int i = 0; i < 300 && players[1].data.health >= players[1].data.maxHealth; i++)
            {
                EngineLoop.Step();
                seeded |= Object.FindObjectsOfType<ProjectileHit>().Any(b => b.GetComponent<BulletSeed>() != null);
            }
            Assert.True(seeded, "no bullet got the plug-in's BulletSeed");
            Assert.True(players[1].data.health < players[1].data.maxHealth);
            Assert.Equal(0, EngineLoop.ErrorCount);
        }
    }
}
