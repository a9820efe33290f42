/*
 * Plays the pack's cards through the plug-in and checks what they do: stats-only cards against a
 * table of readable numbers, continuous and hold cards over simulated time, look cards by their
 * components, and Puppeteer's veil and clones. Some tests give cards to a fresh host directly;
 * others start a versus game with Fight, which queues each player's pick in GameSetup.Wanted and
 * returns once the first fight is on. Still turns the bot off and clears the input so that only
 * the test moves a player. EngineLoop.Step and Run advance time, so every assertion is tied to the
 * seconds that have passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanroRex.Cards;
using LanroRex.Effects;
using UnityEngine;
using Xunit;

namespace LanroRex.Tests
{
    /// <summary>The stats-only cards, the continuous/hold/look cards and Puppeteer, played through the plug-in.</summary>
    public class StatsAndContinuousCardTests
    {
        /// <summary>
        /// Every number the stats-only test compares, keyed by the names used in its change
        /// strings. A stat a card does not name must keep its value, so an entry added here is
        /// checked against every card.
        /// </summary>
        private static readonly Dictionary<string, Func<Player, float>> Stats = new Dictionary<string, Func<Player, float>>
        {
            ["damage"] = p => p.data.weaponHandler.gun.damage,
            ["attackSpeed"] = p => p.data.weaponHandler.gun.attackSpeed,
            ["bulletSpeed"] = p => p.data.weaponHandler.gun.projectileSpeed,
            ["reload"] = p => Host.Ammo(p).ReloadTime(),
            ["knockback"] = p => p.data.weaponHandler.gun.knockback,
            ["bulletGravity"] = p => p.data.weaponHandler.gun.gravity,
            ["spread"] = p => p.data.weaponHandler.gun.spread,
            ["projectiles"] = p => p.data.weaponHandler.gun.numberOfProjectiles,
            ["bursts"] = p => p.data.weaponHandler.gun.bursts,
            ["betweenBullets"] = p => p.data.weaponHandler.gun.timeBetweenBullets,
            ["bounces"] = p => p.data.weaponHandler.gun.reflects,
            ["ammo"] = p => Host.Ammo(p).maxAmmo,
            ["hp"] = p => p.data.maxHealth,
            ["speed"] = p => p.data.stats.movementSpeed,
            ["jump"] = p => p.data.stats.jump,
            ["jumps"] = p => p.data.jumps,
            ["size"] = p => p.data.stats.sizeMultiplier,
            ["lifesteal"] = p => p.data.stats.lifeSteal,
            ["blockCd"] = p => p.data.block.cdMultiplier,
            ["blocks"] = p => p.data.block.additionalBlocks,
        };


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
            // A snapshot of every stat before the card is given.
            var before = Stats.ToDictionary(s => s.Key, s => s.Value(players[0]));
            Host.Give(players[0], title);
            // Values are read after 0.1 s of frames.
            EngineLoop.Run(0.1f);
            // Expected values start as a copy of the snapshot, so unnamed stats must stay
            // unchanged.
            var expected = new Dictionary<string, float>(before);
            foreach (string change in changes.Split(' '))
            {
                // For "ammo+4" the operator is found at index 4, giving stat "ammo" and value 4,
                // so the expected value is before + 4. With "*" it multiplies, e.g. a reload of 2
                // with "reload*1.35" gives 2.7; with "=" it sets the value outright.
                int at = change.IndexOfAny(new[] { '*', '+', '=' });
                string stat = change.Substring(0, at);
                // The invariant culture parses "1.35" the same way whatever the machine's locale.
                float value = float.Parse(change.Substring(at + 1), System.Globalization.CultureInfo.InvariantCulture);
                expected[stat] = change[at] == '*' ? before[stat] * value : change[at] == '+' ? before[stat] + value : value;
            }
            foreach (var stat in Stats)
                Assert.True(Math.Abs(expected[stat.Key] - stat.Value(players[0])) < 1e-3f, $"{title}: {stat.Key} {stat.Value(players[0])}, expected {expected[stat.Key]}");
            // After the card the player must stand at full health, even when max health changed.
            Assert.Equal(players[0].data.maxHealth, players[0].data.health, 3);
            Assert.Contains(players[0].data.currentCards, c => c.cardName == title);
            Assert.Equal(0, EngineLoop.ErrorCount);
        }
    
        /// <summary>A versus game where player 0 picks the card and player 1 the other one; returns once the first fight is on.</summary>
        private static List<Player> Fight(string card, string other = "Big Mag")
        {
            var players = Host.Fresh();
            // Wanted is keyed by player id; each queue holds the one card that player picks.
            GameSetup.Wanted[0] = new Queue<string>(new[] { card });
            GameSetup.Wanted[1] = new Queue<string>(new[] { other });
            Host.FirstFight();
            return players;
        }

        /// <summary>Takes the bot's hands off the player: it stands, holds no button and aims at the given direction.</summary>
        private static void Still(Player player, float aimX = 1f)
        {
            // The bot is only disabled here, unlike in RunSpeed, so the player stays as built.
            player.GetComponent<PlayerAIBot>().enabled = false;
            var input = player.data.input;
            input.direction = Vector3.zero;
            // The chained assignment clears all three buttons at once.
            input.shootIsPressed = input.jumpIsPressed = input.shieldWasPressed = false;
            input.aimDirection = new Vector3(aimX, 0f, 0f);
        }

        [Fact]
        public void BandagesHealAfterTwoStillSecondsAndMovingStopsIt()
        {
            var players = Fight("Bandages");
            players.ForEach(p => Still(p));
            var data = players[0].data;
            // Health drops to 30% after 0.3 s of standing still. At 1.8 s still in all nothing has
            // healed yet; by 3.3 s healing has started, with health between 35% and 45%.
            EngineLoop.Run(0.3f);
            data.health = data.maxHealth * 0.3f;
            EngineLoop.Run(1.5f);
            Assert.Equal(data.maxHealth * 0.3f, data.health, 2);
            EngineLoop.Run(1.5f);
            Assert.InRange(data.health, data.maxHealth * 0.35f, data.maxHealth * 0.45f);
            // After moving starts and 0.3 s pass, health must not change over the next 0.5 s.
            data.input.direction = Vector3.right;
            EngineLoop.Run(0.3f);
            float moved = data.health;
            EngineLoop.Run(0.5f);
            Assert.Equal(moved, data.health, 2);
        }

        [Fact]
        public void SecondWindRegeneratesAndDoublesOnceUnderHalfHealth()
        {
            var players = Fight("Second Wind");
            players.ForEach(p => Still(p));
            var data = players[0].data;
            EngineLoop.Step();
            // The base regeneration is 3% of max health per second.
            Assert.Equal(data.maxHealth * 0.03f, data.healthHandler.regeneration, 2);
            // Falling under half health doubles it to 6%.
            data.health = data.maxHealth * 0.4f;
            EngineLoop.Run(0.1f);
            Assert.Equal(data.maxHealth * 0.06f, data.healthHandler.regeneration, 2);
            // After 6 s it is back to 3%, and falling to 20% later does not double it again, so
            // the boost happens once.
            EngineLoop.Run(6f);
            Assert.Equal(data.maxHealth * 0.03f, data.healthHandler.regeneration, 2);
            data.health = data.maxHealth * 0.2f;
            EngineLoop.Run(0.1f);
            Assert.Equal(data.maxHealth * 0.03f, data.healthHandler.regeneration, 2);
        }

        [Fact]
        public void TrollRegenerationRegeneratesAndHalvesLifestealPerCopy()
        {
            var players = Host.Fresh();
            // Leech gives 0.5 lifesteal. Each Troll Regeneration adds 4% of max health of
            // regeneration and halves lifesteal: 0.5 → 0.25 → 0.125.
            Host.Give(players[0], "Leech");
            Host.Give(players[0], "Troll Regeneration");
            EngineLoop.Run(0.1f);
            Assert.Equal(players[0].data.maxHealth * 0.04f, players[0].data.healthHandler.regeneration, 2);
            Assert.Equal(0.25f, players[0].data.stats.lifeSteal, 3);
            Host.Give(players[0], "Troll Regeneration");
            EngineLoop.Run(0.1f);
            Assert.Equal(players[0].data.maxHealth * 0.08f, players[0].data.healthHandler.regeneration, 2);
            Assert.Equal(0.125f, players[0].data.stats.lifeSteal, 3);
        }

        [Fact]
        public void ShapeMattersGivesFifteenPercentAboveNinetyPercentHealth()
        {
            var players = Host.Fresh();
            Host.Give(players[0], "Shape Matters");
            EngineLoop.Run(0.1f);
            var gun = players[0].data.weaponHandler.gun;
            // At full health the damage is 1.15. At 85% it falls back to 1, and returning to full
            // health restores it.
            Assert.Equal(1.15f, gun.damage, 3);
            players[0].data.health = players[0].data.maxHealth * 0.85f;
            EngineLoop.Run(0.1f);
            Assert.Equal(1f, gun.damage, 3);
            players[0].data.health = players[0].data.maxHealth;
            EngineLoop.Run(0.1f);
            Assert.Equal(1.15f, gun.damage, 3);
        }

        [Fact]
        public void BigBonedTurnsExtraSizeIntoHealthAndSpeedOnceEachFight()
        {
            var players = Fight("Big Boned");
            var data = players[0].data;
            EngineLoop.Step();
            // Big Boned sets size 1.4, and the bonus gives 180 max health and 1.8 speed.
            Assert.Equal(1.4f, data.stats.sizeMultiplier, 3);
            Assert.Equal(180f, data.maxHealth, 1);
            Assert.Equal(1.8f, data.stats.movementSpeed, 3);
            // A second fight leaves the numbers the same and keeps a single BigBonedBonus
            // component, so the bonus is not stacked.
            Host.NextFight(players);
            EngineLoop.Step();
            Assert.Equal(180f, data.maxHealth, 1);
            Assert.Equal(1.8f, data.stats.movementSpeed, 3);
            Assert.Single(players[0].GetComponents<BigBonedBonus>());
        }

        [Fact]
        public void BigBonedRecountsWithoutCompoundingAfterALaterHealthCard()
        {
            var players = Fight("Big Boned");
            EngineLoop.Step();
            Host.Give(players[0], "Heavyweight");
            Host.NextFight(players);
            EngineLoop.Step();
            // Heavyweight raises the size 1.4 × 1.15. The bonus is worked out again from the new
            // size and applied to the stats before the bonus, 100 × 1.6 health and 0.9 speed, not
            // on top of the old bonus.
            float bonus = 1f + (1.4f * 1.15f - 1f) * BigBoned.BonusPerSize;
            Assert.Equal(160f * bonus, players[0].data.maxHealth, 1);
            Assert.Equal(0.9f * bonus, players[0].data.stats.movementSpeed, 3);
        }

        [Fact]
        public void ExoskeletonStartsTheFightWithAShieldThatTakesHitsFirstAndRefills()
        {
            var players = Fight("Exoskeleton");
            players.ForEach(p => Still(p));
            EngineLoop.Step();
            var shield = players[0].GetComponent<ShieldMono>();
            var data = players[0].data;
            // The shield holds 1.5× max health at the start of the fight.
            Assert.Equal(data.maxHealth * 1.5f, shield.Amount, 1);
            // A 60-point hit from player 1 comes entirely out of the shield and leaves health
            // full.
            data.healthHandler.CallTakeDamage(Vector2.up * 60f, players[0].transform.position, null, players[1]);
            Assert.Equal(data.maxHealth, data.health, 2);
            Assert.Equal(data.maxHealth * 1.5f - 60f, shield.Amount, 1);
            // The shield does not refill within 3.5 s of the hit, but it is full again by 6.5 s.
            EngineLoop.Run(3.5f);
            Assert.Equal(data.maxHealth * 1.5f - 60f, shield.Amount, 1);
            EngineLoop.Run(3f);
            Assert.Equal(data.maxHealth * 1.5f, shield.Amount, 1);
        }

        [Fact]
        public void SunBurnsEnemiesInItsRadiusOnly()
        {
            var players = Fight("Sun");
            players.ForEach(p => Still(p));
            var sun = players[0];
            // The Sun's radius grows with the holder's scale relative to Sun.BaseScale.
            float radius = Sun.Radius * sun.transform.localScale.x / Sun.BaseScale;
            // 1 u inside the radius.
            players[1].transform.position = sun.transform.position + Vector3.right * (radius - 1f);
            float hp = players[1].data.health;
            EngineLoop.Run(1.01f);
            // The expected loss over just over 1 s is 4 × 0.025 of the Sun holder's max health, so
            // it depends on the holder's health, not the victim's.
            Assert.Equal(hp - 4 * 0.025f * sun.data.maxHealth, players[1].data.health, 1);
            // 1 u outside the radius: no damage at all.
            players[1].transform.position = sun.transform.position + Vector3.right * (radius + 1f);
            hp = players[1].data.health;
            EngineLoop.Run(1f);
            Assert.Equal(hp, players[1].data.health, 2);
        }
    
        [Fact]
        public void BubbleShieldBubblesPopOnEnemyBulletsHealAndRefillEachFight()
        {
            var players = Fight("Bubble Shield");
            // Both players aim left, so player 1, placed to the right, fires at player 0.
            players.ForEach(p => Still(p, -1f));
            var data = players[0].data;
            players[1].transform.position = players[0].transform.position + Vector3.right * 6f;
            EngineLoop.Run(0.5f);
            // A caught bullet heals 20 % of max HP; it is destroyed only at the frame's end, so at 80 u/s (1.6 u a frame) its hit may land as well.
            int Bubbles() => UnityEngine.Object.FindObjectsOfType<SpriteRenderer>().Count(r => r.name == "Bubble Shield bubble" && r.enabled);
            // Two bubbles are shown at the start of the fight.
            Assert.Equal(2, Bubbles());
            // One bullet's damage from player 1, used for the case where the hit lands as well.
            float hit = players[1].data.weaponHandler.gun.damage * Gun.BaseDamage;
            // Up to 30 shots, stopping once a bubble has popped.
            for (int shot = 0; shot < 30 && Bubbles() == 2; shot++)
            {
                // Health is reset to 50% before each shot, so a pop shows 70%, or 70% minus one
                // hit.
                data.health = data.maxHealth * 0.5f;
                players[1].transform.position = players[0].transform.position + Vector3.right * 6f;
                int before = Bubbles();
                Host.Shoot(players[1]);
                EngineLoop.Run(0.37f);
                if (Bubbles() < before) Assert.Contains(new[] { 0.7f, 0.7f - hit / data.maxHealth }, f => Math.Abs(f * data.maxHealth - data.health) < 0.1f);
            }
            // Exactly one bubble is left after the pop, and the next fight brings back two.
            Assert.Equal(1, Bubbles());
            Host.NextFight(players);
            EngineLoop.Step();
            Assert.Equal(2, Bubbles());
        }

        [Fact]
        public void HotBarrelHeatsWhileFireIsHeldAndReloadingCoolsIt()
        {
            var players = Fight("Hot Barrel");
            players.ForEach(p => Still(p));
            var stats = players[0].data.stats;
            var gun = players[0].data.weaponHandler.gun;
            players[0].data.input.shootIsPressed = true;
            // Holding fire for 0.5 s pushes the attack-speed multiplier above 1.08.
            EngineLoop.Run(0.5f);
            Assert.True(stats.attackSpeedMultiplier > 1.08f, $"multiplier {stats.attackSpeedMultiplier} ammo {Host.Ammo(players[0]).currentAmmo}");
            // Up to 300 steps until the gun starts reloading, then one more step so the cool-down
            // can apply.
            for (int i = 0; i < 300 && !gun.isReloading; i++) EngineLoop.Step();
            EngineLoop.Step();
            Assert.Equal(0f, players[0].GetComponent<HotBarrelMono>().Heat);
            Assert.Equal(1f, stats.attackSpeedMultiplier, 3);
        }

        [Fact]
        public void JetpackFliesWhileJumpIsHeldInTheAir()
        {
            // Each call starts its own fight, so the plain-jump and jetpack heights are measured
            // from the same start. Big Mag is the baseline because, per the stats table, it
            // changes only ammo and reload.
            float Peak(string card)
            {
                var players = Fight(card);
                players.ForEach(p => Still(p));
                EngineLoop.Run(0.5f);
                float start = players[0].transform.position.y, top = start;
                players[0].data.input.jumpIsPressed = true;
                // Jump is held for 75 frames while the highest position is kept.
                for (int i = 0; i < 75; i++)
                {
                    EngineLoop.Step();
                    top = Mathf.Max(top, players[0].transform.position.y);
                }
                return top - start;
            }
            float jump = Peak("Big Mag"), fly = Peak("Jetpack");
            // The jetpack must climb more than 1.4× the plain jump.
            Assert.True(fly > jump * 1.4f, $"jetpack {fly}, plain jump {jump}");
        }

        [Fact]
        public void UziIsASmallFastGunThatLiftsTheRevolverCap()
        {
            var players = Host.Fresh();
            Host.Give(players[0], "Revolver");
            EngineLoop.Step();
            // Revolver sets the magazine to 6.
            Assert.Equal(6, Host.Ammo(players[0]).maxAmmo);
            Host.Give(players[0], "Uzi");
            EngineLoop.Step();
            Assert.NotNull(players[0].GetComponent<UziLook>());
            // With Uzi added, the magazine goes past the Revolver's 6.
            Assert.Equal(3 + 3 + 15, Host.Ammo(players[0]).maxAmmo);
            Assert.Equal(0.3f * 1.5f * 0.25f, players[0].data.weaponHandler.gun.attackSpeed, 3);
        }

        /// <summary>Player 1 stands still (no block) at that distance right of player 0, who aims at it.</summary>
        private static List<Player> Facing(string card, float distance)
        {
            var players = Fight(card);
            // Player 0 aims right and player 1 aims left, so they face each other.
            players.ForEach(p => Still(p, p == players[0] ? 1f : -1f));
            players[1].transform.position = players[0].transform.position + Vector3.right * distance;
            EngineLoop.Run(0.5f);
            return players;
        }

        [Fact]
        public void BoomerangIsThrownEveryFewSecondsWithoutInputAndHurts()
        {
            var players = Facing("Boomerang!", 8f);
            // No hit within 3 s, but one by 5.5 s, with no input from player 0.
            EngineLoop.Run(3f);
            Assert.Equal(players[1].data.maxHealth, players[1].data.health);
            EngineLoop.Run(2.5f);
            Assert.True(players[1].data.health < players[1].data.maxHealth, "the boomerang did not hit");
            Assert.Equal(3, Host.Ammo(players[0]).currentAmmo);
            // While silenced, no boomerang is thrown: player 1 is healed to full and must stay
            // there for 8 s.
            players[0].data.silenceHandler.RPCA_AddSilence(10f);
            float hp = players[1].data.health = players[1].data.maxHealth;
            EngineLoop.Run(8f);
            Assert.Equal(hp, players[1].data.health);
        }

        [Fact]
        public void KamehamehaRaisesAllStatsAndAHeldTriggerFiresABeamWhileRooted()
        {
            var players = Facing("Kamehameha", 12f);
            EngineLoop.Run(0.1f);
            // Damage is raised to 1.88.
            Assert.Equal(1.88f, players[0].data.weaponHandler.gun.damage, 2);
            Vector3 at = players[0].transform.position;
            players[0].data.input.shootIsPressed = true;
            players[0].data.input.direction = Vector3.right;
            bool beam = false, hurt = false;
            for (int i = 0; i < 120 && !hurt; i++)
            {
                // Fire is held for the first 80 frames, and the loop ends once player 1 is hurt or
                // dead.
                players[0].data.input.shootIsPressed = i < 80;
                EngineLoop.Step();
                beam |= UnityEngine.Object.FindObjectsOfType<KamehamehaBeam>().Length > 0;
                hurt |= players[1].data.dead || players[1].data.health < players[1].data.maxHealth;
                // From frame 15 on the player must not move more than 0.05 u in x, although the
                // input still pushes right.
                if (i == 15) at = players[0].transform.position;
                if (i > 15) Assert.True(Math.Abs(players[0].transform.position.x - at.x) < 0.05f, $"moved from {at} to {players[0].transform.position}");
            }
            Assert.True(beam, "no beam");
            Assert.True(hurt, "the beam did not hurt");
            // The beam spawns no bullets owned by player 0.
            Assert.Equal(0, UnityEngine.Object.FindObjectsOfType<ProjectileHit>().Count(b => b.ownPlayer == players[0]));
        }

        [Fact]
        public void MotherEarthThrowsABoulderOnReleaseAndWaitsFiveSecondsBetweenThrows()
        {
            var players = Facing("Mother Earth", 10f);
            // Aims, holds fire for 1.4 s and releases, then watches up to 100 frames for player 1
            // to lose health.
            bool Throw(float aimY)
            {
                players[0].data.input.aimDirection = new Vector3(1f, aimY, 0f).normalized;
                float hp = players[1].data.health;
                players[0].data.input.shootIsPressed = true;
                EngineLoop.Run(1.4f);
                players[0].data.input.shootIsPressed = false;
                for (int i = 0; i < 100; i++)
                {
                    EngineLoop.Step();
                    if (players[1].data.dead || players[1].data.health < hp) return true;
                }
                return false;
            }
            // A steep aim misses.
            Assert.False(Throw(20f));
            // This straight throw comes too soon after the first release, so nothing is thrown.
            Assert.False(Throw(0f));
            // One more second of waiting carries the third throw past the wait, and it hurts.
            EngineLoop.Run(1f);
            Assert.True(Throw(0f), "the boulder did not hurt");
        }

        [Fact]
        public void ActualShotgunPelletsDrillThroughAThinWallButNotAThickOne()
        {
            float Through(float thickness)
            {
                // Each call starts a fresh fight with a wall 5 u ahead of the shooter.
                var players = Facing("Actual Shotgun", 10f);
                var wall = new GameObject("Wall");
                wall.transform.position = players[0].transform.position + Vector3.right * 5f;
                wall.AddComponent<BoxCollider2D>().size = new Vector2(thickness, 6f);
                EngineLoop.Run(0.2f);
                // One shot fires 6 pellets, and the shotgun look is attached.
                Assert.Equal(6, Host.Shoot(players[0]).Count);
                Assert.NotNull(players[0].GetComponent<ShotgunLook>());
                EngineLoop.Run(0.5f);
                return players[1].data.maxHealth - players[1].data.health;
            }
            Assert.True(Through(1f) > 0f, "no pellet went through 1 u of wall");
            // A 5 u wall stops every pellet.
            Assert.Equal(0f, Through(5f));
        }

        /// <summary>
        /// Alive teammates of the owner, other than the owner.
        /// </summary>
        private static List<Player> Clones(Player owner) =>
            PlayerManager.instance.players.Where(p => p.teamID == owner.teamID && p != owner && !p.data.dead).ToList();

        [Fact]
        public void PuppeteerVanishesEachFightThenThreeHarmlessClonesFightForSixSeconds()
        {
            var players = Fight("Puppeteer");
            players.ForEach(p => Still(p));
            var look = players[0].GetComponentsInChildren<Renderer>(true).ToList();
            int ghostFrames = 0;
            // Over 90 frames, 30 to 60 show at least one of the Puppeteer's renderers hidden, and
            // no clone exists yet.
            for (int i = 0; i < 90; i++)
            {
                EngineLoop.Step();
                if (look.Any(r => !r.enabled)) ghostFrames++;
            }
            Assert.InRange(ghostFrames, 30, 60);
            Assert.Empty(Clones(players[0]));
            EngineLoop.Run(0.5f);
            // 0.5 s later every renderer is back on and three clones have appeared.
            Assert.True(look.All(r => r.enabled));
            var clones = Clones(players[0]);
            Assert.Equal(3, clones.Count);
            // Each clone has half the owner's max health and the owner's damage.
            Assert.All(clones, c => Assert.Equal(players[0].data.maxHealth * 0.5f, c.data.maxHealth, 1));
            Assert.All(clones, c => Assert.Equal(players[0].data.weaponHandler.gun.damage, c.data.weaponHandler.gun.damage, 3));
            // The clones are still there 5.4 s later and gone 0.6 s after that. Player 1 was never
            // hurt, and the Puppeteer is alive.
            EngineLoop.Run(5.4f);
            Assert.Equal(3, Clones(players[0]).Count);
            EngineLoop.Run(0.6f);
            Assert.Empty(Clones(players[0]));
            Assert.Equal(players[1].data.maxHealth, players[1].data.health);
            Assert.False(players[0].data.dead);
            Host.NextFight(players);
            // The next fight spawns three clones again within 2.5 s.
            EngineLoop.Run(2.5f);
            Assert.Equal(3, Clones(players[0]).Count);
        }

        [Fact]
        public void InTheSandboxPuppeteersActiveMinionsAreParkedUntilTheShowWakesThem()
        {
            var players = Host.Fresh(sandbox: true);
            Host.Give(players[0], "Puppeteer");
            EngineLoop.Run(1.5f);
            Assert.Empty(Clones(players[0]));
            EngineLoop.Run(2f);
            // Three clones appear between 1.5 s and 3.5 s, counted with PuppeteerClones.IsClone.
            Assert.Equal(3, Clones(players[0]).Count(PuppeteerClones.IsClone));
        }

        [Fact]
        public void ShootingOrBeingHitLiftsThePuppeteerVeil()
        {
            // Run once ending the veil by shooting and once by taking a 5-point hit from player 1.
            foreach (bool shoot in new[] { true, false })
            {
                var players = Fight("Puppeteer");
                players.ForEach(p => Still(p));
                var look = players[0].GetComponentsInChildren<Renderer>(true).ToList();
                // Counts, over 10 steps, the frames in which any renderer is hidden.
                int Ghosted() { int n = 0; for (int i = 0; i < 10; i++) { EngineLoop.Step(); if (look.Any(r => !r.enabled)) n++; } return n; }
                Assert.True(Ghosted() > 0);
                if (shoot)
                {
                    Host.Shoot(players[0]);
                    EngineLoop.Run(0.02f);
                }
                else players[0].data.healthHandler.CallTakeDamage(Vector2.up * 5f, players[0].transform.position, null, players[1]);
                // After either event no hidden frame may follow.
                Assert.Equal(0, Ghosted());
                EngineLoop.Run(2.5f);
            }
        }

        [Fact]
        public void ADyingPuppeteerCloneSilencesAndSlowsEnemiesWithinSixUnits()
        {
            var players = Host.Fresh(3);
            foreach (var (id, card) in new[] { (0, "Puppeteer"), (1, "Big Mag"), (2, "Big Mag") }) GameSetup.Wanted[id] = new Queue<string>(new[] { card });
            Host.FirstFight();
            players.ForEach(p => Still(p));
            // 7.9 s in, the clones are near the end of their 6 s.
            EngineLoop.Run(7.9f);
            var clone = Clones(players[0]).First();
            // Player 1 is 2 u from the first clone and player 2 is 9 u away, inside and outside
            // six units.
            players[1].transform.position = clone.transform.position + Vector3.right * 2f;
            players[2].transform.position = clone.transform.position + Vector3.right * 9f;
            EngineLoop.Run(0.6f);
            // 0.6 s later the clones have died, so player 1 is silenced and slowed to 0.8 while
            // player 2 is untouched.
            Assert.Empty(Clones(players[0]));
            Assert.True(players[1].data.isSilenced);
            Assert.Equal(0.8f, players[1].data.stats.movementSpeed, 3);
            Assert.False(players[2].data.isSilenced);
            Assert.Equal(1f, players[2].data.stats.movementSpeed, 3);
            // 2.5 s later both effects have ended.
            EngineLoop.Run(2.5f);
            Assert.False(players[1].data.isSilenced);
            Assert.Equal(1f, players[1].data.stats.movementSpeed, 3);
        }

        [Fact]
        public void NobodyElseIsDealtPuppeteerWhileSomeoneHoldsIt()
        {
            var players = Host.Fresh();
            // Player 1 is allowed the card until another player holds it.
            Assert.True(ModdingUtils.Utils.Cards.instance.PlayerIsAllowedCard(players[1], Puppeteer.Card));
            Host.Give(players[0], "Puppeteer");
            Assert.False(ModdingUtils.Utils.Cards.instance.PlayerIsAllowedCard(players[1], Puppeteer.Card));
        }
}
}
