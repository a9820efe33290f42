using System;
using System.Collections.Generic;
using System.Linq;
using LanroRex.Cards;
using LanroRex.Effects;
using UnityEngine;
using Xunit;

namespace LanroRex.Tests
{
    /// <summary>Issue 10: the stats-only cards, the continuous/hold/look cards and Puppeteer, played through the plug-in.</summary>
    public class StatsAndContinuousCardTests
    {
        private static readonly Dictionary<string, Func<Player, float>> Stats = new Dictionary<string, Func<Player, float>>
        {
            ["damage"] = p => p.data.weaponHandler.gun.damage,
            ["attackSpeed"] = p => p.data.weaponHandler.gun.attackSpeed,
            ["bulletSpeed"] = p => p.data.weaponHandler.gun.projectileSpeed,
            ["reload"] = p => Ammo(p).ReloadTime(),
            ["knockback"] = p => p.data.weaponHandler.gun.knockback,
            ["bulletGravity"] = p => p.data.weaponHandler.gun.gravity,
            ["spread"] = p => p.data.weaponHandler.gun.spread,
            ["projectiles"] = p => p.data.weaponHandler.gun.numberOfProjectiles,
            ["bursts"] = p => p.data.weaponHandler.gun.bursts,
            ["betweenBullets"] = p => p.data.weaponHandler.gun.timeBetweenBullets,
            ["bounces"] = p => p.data.weaponHandler.gun.reflects,
            ["ammo"] = p => Ammo(p).maxAmmo,
            ["hp"] = p => p.data.maxHealth,
            ["speed"] = p => p.data.stats.movementSpeed,
            ["jump"] = p => p.data.stats.jump,
            ["jumps"] = p => p.data.jumps,
            ["size"] = p => p.data.stats.sizeMultiplier,
            ["lifesteal"] = p => p.data.stats.lifeSteal,
            ["blockCd"] = p => p.data.block.cdMultiplier,
            ["blocks"] = p => p.data.block.additionalBlocks,
        };

        private static GunAmmo Ammo(Player p) => p.data.weaponHandler.gun.GetComponentInChildren<GunAmmo>();

        /// <summary>
        /// Each stats-only card, picked, changes exactly its numbers on the player: "name*x" multiplies,
        /// "name+x" adds, "name=x" sets; every other number stays.
        /// </summary>
        [Theory]
        [InlineData("Big Mag", "ammo+4 reload*1.35")]
        [InlineData("Bunker", "hp*2 damage*0.75 attackSpeed*1.3")]
        [InlineData("Cane Magazine", "ammo+12 bulletSpeed*1.25 reload*2.25")]
        [InlineData("Featherweight", "size*0.75 speed*1.4 hp*0.85")]
        [InlineData("Glass Cannon", "damage*2 hp*0.4")]
        [InlineData("Heavyweight", "hp*1.6 size*1.15 speed*0.9")]
        [InlineData("Leech", "lifesteal+0.5 damage*1.1")]
        [InlineData("The Little Sister", "bursts+1 ammo+3 damage*0.7 betweenBullets=0.1")]
        [InlineData("Long Barrel", "bulletSpeed*2 attackSpeed*1.5")]
        [InlineData("Orb of Lesser Defense", "blocks+1 blockCd*1.5 speed*1.25")]
        [InlineData("Overclock", "attackSpeed*0.625 bulletSpeed*1.6 damage*0.8 hp*0.8")]
        [InlineData("Oversized Gun", "damage*1.75 knockback*4 attackSpeed*1.6 reload*1.5")]
        [InlineData("Parkour!", "jumps+2 speed*1.5 jump*1.25 hp*0.8")]
        [InlineData("Pogo Stick", "jumps+2 jump*1.3 bounces+2")]
        [InlineData("Quick as the Wind", "attackSpeed*0.5714286 damage*0.65")]
        [InlineData("Rubber Gun", "bounces+3 bulletSpeed*1.3 damage*0.6")]
        [InlineData("Sniper Bullets", "damage*6 attackSpeed*6 reload*2 bulletSpeed*2")]
        [InlineData("Spray and Pray", "attackSpeed*0.5 ammo+8 projectiles+1 reload*1.4 damage*0.6 spread+0.2 bulletSpeed*0.8")]
        [InlineData("Spring Boots", "jumps+2 speed*1.25")]
        [InlineData("Supersonic Bullets", "bulletSpeed*3 bounces+2 bulletGravity=0 damage*1.2 attackSpeed*1.75")]
        [InlineData("Timing Master", "blockCd*0.6 reload*0.8 hp*0.7")]
        [InlineData("Too Much Coffee", "speed*1.75 hp*0.75")]
        public void AStatsOnlyCardPutsItsNumbersOnThePlayer(string title, string changes)
        {
            var players = Host.Fresh();
            var before = Stats.ToDictionary(s => s.Key, s => s.Value(players[0]));
            Host.Give(players[0], title);
            EngineLoop.Run(0.1f);
            var expected = new Dictionary<string, float>(before);
            foreach (string change in changes.Split(' '))
            {
                int at = change.IndexOfAny(new[] { '*', '+', '=' });
                string stat = change.Substring(0, at);
                float value = float.Parse(change.Substring(at + 1), System.Globalization.CultureInfo.InvariantCulture);
                expected[stat] = change[at] == '*' ? before[stat] * value : change[at] == '+' ? before[stat] + value : value;
            }
            foreach (var stat in Stats)
                Assert.True(Math.Abs(expected[stat.Key] - stat.Value(players[0])) < 1e-3f, $"{title}: {stat.Key} {stat.Value(players[0])}, expected {expected[stat.Key]}");
            Assert.Equal(players[0].data.maxHealth, players[0].data.health, 3);
            Assert.Contains(players[0].data.currentCards, c => c.cardName == title);
            Assert.Equal(0, EngineLoop.ErrorCount);
        }
    }
}
