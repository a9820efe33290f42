/*
 * Exercises the on-hit cards in a sandbox duel. Duel builds and parks the players, Give hands a
 * card and refills health, and Shoot fires one trigger pull, steps the engine until the shooter's
 * projectiles are gone, then reports the health the target lost. Each test compares such losses,
 * or the speed, scale, silence and stun flags left on the players, against the card's rule, often
 * by timing EngineLoop.Run against the effect's duration. Tests that need the target to survive
 * several volleys first raise its health to 1000 or 10000.
 */
using System.Collections.Generic;
using System.Linq;
using LanroRex.Cards;
using UnityEngine;
using Xunit;

namespace LanroRex.Tests
{
    /// <summary>The on-hit cards, with real bullets fired by one player at another.</summary>
    public class HitCardTests
    {
        /// <summary>A sandbox with two bot players whose brains are off, standing 6 apart on the ground.</summary>
        internal static List<Player> Duel(int bots = 2)
        {
            var players = Host.Fresh(bots, sandbox: true);
            for (int i = 0; i < players.Count; i++)
            {
                // Each bot's PlayerAIBot is switched off, so no bot moves or fires by itself and
                // every shot in these tests goes through Shoot.
                players[i].GetComponent<PlayerAIBot>().enabled = false;
                // Player 0 goes to x = -3 and the others start at x = 3 in steps of 2. With three
                // bots, player 2 stands at x = 5, two units behind player 1, which the chain test
                // relies on.
                Place(players[i], i == 0 ? -3f : 3f + 2f * (i - 1));
            }
            // The point starts and one frame is stepped only after placement, so the point begins
            // with the players where Place put them.
            Host.NewPoint();
            EngineLoop.Step();
            return players;
        }

        /// <summary>
        /// Inclusive band check: Near(1.1, x) passes for x from 1.05 to 1.15. A caller passes a
        /// wider band where the reading can drift, as the bleed test does with a whole HP.
        /// </summary>
        internal static void Near(float expected, float actual, float within = 0.05f) => Assert.InRange(actual, expected - within, expected + within);

        /// <summary>
        /// The default y puts the player 2 units above the bottom edge. Zeroing velocity stops an
        /// earlier knockback from carrying the player off the new spot.
        /// </summary>
        internal static void Place(Player player, float x, float y = -GameSetup.HalfHeight + 2f)
        {
            player.transform.position = new Vector3(x, y, 0f);
            player.data.playerVel.velocity = Vector2.zero;
        }

        /// <summary>One pull of the trigger (full magazine) aimed at the target; the game runs until the bullet is gone and then on for some seconds; the health the target lost.</summary>
        internal static float Shoot(Player from, Player at, float seconds = 0.3f, Vector3? aim = null)
        {
            float before = at.data.health;
            // Setting sinceAttack far past any cooldown and then refilling the magazine makes
            // every call fire at once with a full magazine, whatever the previous call left.
            from.data.weaponHandler.gun.sinceAttack = 10f;
            Host.Ammo(from).ReloadAmmo(false);
            // With no explicit aim, the shooter aims at a point 0.4 above the target's origin,
            // normalised. A shooter at x = -3 and a target at x = 3 on the same height give about
            // (0.998, 0.067).
            from.data.input.aimDirection = aim ?? (at.transform.position + Vector3.up * 0.4f - from.transform.position).normalized;
            Host.Shoot(from);
            // Steps until no ProjectileHit owned by the shooter remains, capped at 50 frames so a
            // bullet that never dies cannot hang the test. Only then does the extra time run,
            // which lets delayed effects land.
            for (int i = 0; i < 50 && Object.FindObjectsOfType<ProjectileHit>().Any(b => b.ownPlayer == from); i++) EngineLoop.Step();
            EngineLoop.Run(seconds);
            // The loss is read straight off health, so any other damage or healing during the wait
            // is counted too.
            return before - at.data.health;
        }


        internal static void Give(Player p, string title, int copies = 1)
        {
            Host.Give(p, title, copies);
            // Health is reset to the possibly changed maxHealth, so a card that raises max health
            // does not leave the player below full for the next shot.
            p.data.health = p.data.maxHealth;
        }

        [Fact]
        public void BullyAndGiantSlayerScaleTheHitByTheMaxHealthGap()
        {
            var p = Duel();
            float plain = Shoot(p[0], p[1]);
            Give(p[0], "Giant Slayer");
            Give(p[1], "Bully");
            // Bully at 150 HP against 100: +50/10 % = x1.05; Giant Slayer 50 HP under: +50/5 % = x1.1.
            Near(plain * 1.05f, Shoot(p[1], p[0]));
            // Two shots in a row check that the Giant Slayer bonus is worked out per hit and does
            // not compound: both read x1.1.
            Near(plain * 1.1f, Shoot(p[0], p[1]));
            Near(plain * 1.1f, Shoot(p[0], p[1]));
            // Besides the numbers, the exchange must raise no engine errors.
            Assert.Equal(0, EngineLoop.ErrorCount);
        }

        [Fact]
        public void BullyIsCappedAtThreeHundredPercentPerCopy()
        {
            var p = Duel();
            float plain = Shoot(p[0], p[1]);
            Give(p[0], "Bully", 2);
            p[0].data.maxHealth = p[0].data.health = 10000f;
            p[1].data.health = 1000f;
            // Uncapped, the 9000 HP gap would give +900 % per copy. Capped at 300 % each, two
            // copies give 1 + 2 × 3 = x7. With zero decimal places, both values are rounded to
            // whole numbers before comparing.
            Assert.Equal(plain * 7f, Shoot(p[0], p[1]), 0);
        }

        [Fact]
        public void CheapShotSilencesOnceEveryFourSecondsPerEnemy()
        {
            var p = Duel();
            EngineLoop.Run(CheapShot.Cooldown); // the cooldowns run on game time, which a fresh scene restarts
            p[1].data.maxHealth = p[1].data.health = 1000f;
            Give(p[0], "Cheap Shot");
            Shoot(p[0], p[1], 0.2f);
            Assert.True(p[1].data.isSilenced);
            EngineLoop.Run(2.2f);
            Assert.False(p[1].data.isSilenced);
            // About 2.4 s after the first silence, inside the four-second cooldown, the hit lands
            // but silences nothing.
            Shoot(p[0], p[1], 0.2f);
            Assert.False(p[1].data.isSilenced);
            EngineLoop.Run(1.5f);
            // Another 1.5 s pushes the gap between hits past four seconds, so the same enemy can
            // be silenced again.
            Shoot(p[0], p[1], 0.2f);
            Assert.True(p[1].data.isSilenced);
        }

        [Fact]
        public void HitAndRunSpeedsTheShooterUpForThreeSecondsAndRefreshes()
        {
            var p = Duel();
            Give(p[0], "Hit and Run");
            Shoot(p[0], p[1], 0.1f);
            Assert.Equal(1.6f, p[0].data.stats.movementSpeed, 3);
            EngineLoop.Run(2f);
            // A second hit, about 2.2 s after the first, restarts the three-second boost.
            Shoot(p[0], p[1], 0.1f);
            Assert.Equal(1.6f, p[0].data.stats.movementSpeed, 3);
            EngineLoop.Run(2f);
            // This is 4.2 s after the first hit, so the boost holding here shows the timer was
            // refreshed and did not keep running.
            Assert.Equal(1.6f, p[0].data.stats.movementSpeed, 3);
            EngineLoop.Run(1.5f);
            // At 3.6 s after the refresh, the speed is exactly 1 again.
            Assert.Equal(1f, p[0].data.stats.movementSpeed, 3);
        }

        [Fact]
        public void RecyclerGivesTheRoundBackOnAnEnemyHitOnly()
        {
            var p = Duel();
            Give(p[0], "Recycler");
            int max = Host.Ammo(p[0]).maxAmmo;
            Shoot(p[0], p[1]);
            // The enemy hit gives the spent round back, so the magazine reads full after the shot.
            Assert.Equal(max, Host.Ammo(p[0]).currentAmmo);
            // With the target blocking, the hit is not an enemy hit and the round stays spent.
            p[1].data.input.shieldWasPressed = true;
            Shoot(p[0], p[1]);
            Assert.Equal(max - 1, Host.Ammo(p[0]).currentAmmo);
        }

        [Fact]
        public void ShrinkRayShrinksAndWeakensTheTargetForFourSeconds()
        {
            var p = Duel();
            float size = p[1].transform.localScale.x, damage = p[1].data.weaponHandler.gun.damage;
            Give(p[0], "Shrink Ray");
            Shoot(p[0], p[1], 0.1f);
            // Scale drops to 85 % and the target's own gun damage to 70 %.
            Assert.Equal(size * 0.85f, p[1].transform.localScale.x, 2);
            Assert.Equal(damage * 0.7f, p[1].data.weaponHandler.gun.damage, 3);
            EngineLoop.Run(3f);
            // The second hit, about 3.1 s in, must refresh the effect and not stack it: damage
            // stays at 0.7 of the original, not 0.49.
            Shoot(p[0], p[1], 0.1f);
            EngineLoop.Run(3f);
            // This is 6.2 s after the first hit and 3.1 s after the second, so only the refreshed
            // timer can be keeping the effect.
            Assert.Equal(damage * 0.7f, p[1].data.weaponHandler.gun.damage, 3);
            EngineLoop.Run(1.5f);
            // At 4.6 s after the second hit, both gun damage and scale are restored.
            Assert.Equal(damage, p[1].data.weaponHandler.gun.damage, 3);
            Assert.Equal(size, p[1].transform.localScale.x, 2);
        }

        [Fact]
        public void SnowballGrowsEachHitAndMeltsAfterEightSeconds()
        {
            var p = Duel();
            Give(p[0], "Snowball");
            // At 10000 HP, the target outlasts the growing hits.
            p[1].data.maxHealth = p[1].data.health = 10000f;
            // In the air, so the growing snowballs clear the floor.
            float Throw()
            {
                Place(p[0], -3f, 0f);
                Place(p[1], 3f, 0f);
                // With zero extra seconds, each throw returns as soon as its snowball is gone, so
                // the throws follow each other with almost no game time between them.
                return Shoot(p[0], p[1], 0f);
            }
            float first = Throw();
            Near(first * 1.3f, Throw());
            // Growth compounds per hit: 1.3 × 1.3 = 1.69 on the third throw.
            Near(first * 1.69f, Throw());
            // After 8.5 s without a throw, the growth has melted and the next throw is back to the
            // first size.
            EngineLoop.Run(8.5f);
            Near(first, Throw());
        }

        [Fact]
        public void StoppingPowerSlowsTheTargetForOneSecondWithoutStacking()
        {
            var p = Duel();
            // Two copies still give only the single slow to 0.75.
            Give(p[0], "Stopping Power", 2);
            p[1].data.maxHealth = p[1].data.health = 1000f;
            Shoot(p[0], p[1], 0.1f);
            Assert.Equal(0.75f, p[1].data.stats.movementSpeed, 3);
            // A second hit does not deepen the slow either.
            Shoot(p[0], p[1], 0.1f);
            Assert.Equal(0.75f, p[1].data.stats.movementSpeed, 3);
            EngineLoop.Run(1.2f);
            Assert.Equal(1f, p[1].data.stats.movementSpeed, 3);
        }

        [Fact]
        public void PunchyBulletsPushHarderAndStunWhenTheRollWins()
        {
            var p = Duel();
            p[1].data.maxHealth = p[1].data.health = 1000f;
            Shoot(p[0], p[1], 0f);
            // The push from a plain hit is the baseline for the card's knockback.
            float plain = p[1].data.playerVel.velocity.x;
            // Placing the target again also zeroes its velocity, so the next reading is the second
            // hit's push alone.
            Place(p[1], 3f);
            Give(p[0], "Punchy Bullets");
            Shoot(p[0], p[1], 0f);
            Assert.True(p[1].data.playerVel.velocity.x > 2.5f * plain, $"{p[1].data.playerVel.velocity.x} vs {plain}");
            Assert.False(p[1].data.isStunned);
            // Six more copies make seven in all.
            Give(p[0], "Punchy Bullets", 6);
            Place(p[1], -1f); // close: seven copies make the bullets slow
            Shoot(p[0], p[1], 0f);
            Assert.True(p[1].data.isStunned);
        }

        [Fact]
        public void LuckyCloverLetsSomeBulletsThrough()
        {
            var p = Duel();
            // The clover copies sit on the target, and the count below tallies only volleys that
            // cost no health at all.
            Give(p[1], "Lucky Clover", 19);
            p[1].data.maxHealth = p[1].data.health = 10000f;
            int through = 0;
            for (int i = 0; i < 8; i++)
            {
                Host.Ammo(p[0]).currentAmmo = 3;
                if (Shoot(p[0], p[1], 0.2f) == 0f) through++;
            }
            // The band from 4 to 8 out of 8 volleys leaves room for the roll.
            Assert.InRange(through, 4, 8);
        }

        [Fact]
        public void ChainLightningArcsTheHitToTheNextEnemyInReach()
        {
            // With three players, the third stands at x = 5, two units past the target.
            var p = Duel(3);
            Give(p[0], "Chain Lightning");
            float lost = Shoot(p[0], p[1], 0.5f);
            Assert.True(lost > 0f);
            // The arc puts the same loss on the third player, within 0.05.
            Near(lost, p[2].data.maxHealth - p[2].data.health);
            // At x = 20 the third player is out of reach, and with its health reset any loss would
            // show.
            Place(p[2], 20f);
            p[2].data.health = p[2].data.maxHealth;
            Shoot(p[0], p[1], 0.5f);
            Assert.Equal(p[2].data.maxHealth, p[2].data.health);
        }

        [Fact]
        public void DeathAndDecayLeavesACloudThatHurtsWhoStandsInIt()
        {
            var p = Duel();
            Give(p[0], "Death and Decay");
            p[1].data.maxHealth = p[1].data.health = 1000f;
            Shoot(p[0], p[1], 0.1f);
            // Exactly one cloud spawns from the hit.
            Assert.Single(Object.FindObjectsOfType<DecayCloud>());
            float after = p[1].data.health;
            EngineLoop.Run(1f);
            // A second inside the cloud, with no bullet in flight, still costs health.
            Assert.True(p[1].data.health < after);
            // A new point clears every cloud.
            Host.NewPoint();
            EngineLoop.Step();
            Assert.Empty(Object.FindObjectsOfType<DecayCloud>());
        }

        [Fact]
        public void DeepWoundsBleedFortyPercentOfTheHitOverFourSeconds()
        {
            var p = Duel();
            p[1].data.maxHealth = p[1].data.health = 1000f;
            Give(p[0], "Deep Wounds");
            // With zero extra seconds, the hit is read before the bleed adds to it.
            float hit = Shoot(p[0], p[1], 0f);
            float after = p[1].data.health;
            // The 4.5 s wait covers the four-second bleed with margin, and the check allows a
            // whole HP of slack.
            EngineLoop.Run(4.5f);
            Near(0.4f * hit, after - p[1].data.health, 1f);
            // Wounds stack: two hits bleed twice as much.
            hit = Shoot(p[0], p[1], 0f) + Shoot(p[0], p[1], 0f);
            after = p[1].data.health;
            EngineLoop.Run(4.5f);
            Near(0.4f * hit, after - p[1].data.health, 1f);
        }

        [Fact]
        public void KetamineBulletsTripTheTargetThenLeaveItImmune()
        {
            var p = Duel();
            EngineLoop.Run(KetamineBullets.TripTime + KetamineBullets.Immunity); // immunity runs on game time, which a fresh scene restarts
            Give(p[0], "Ketamine Bullets", 16);
            Shoot(p[0], p[1], 0.1f);
            Assert.NotNull(p[1].GetComponent<KetamineTrip>());
            // After 2.2 s the trip component is gone.
            EngineLoop.Run(2.2f);
            Assert.Null(p[1].GetComponent<KetamineTrip>());
            Shoot(p[0], p[1], 0.1f);
            // The immunity that follows stops a second trip, even though the hit lands.
            Assert.Null(p[1].GetComponent<KetamineTrip>());
        }

        [Fact]
        public void LandminesLeaveAMineOnTheGroundThatBlowsUpOnAnEnemy()
        {
            var p = Duel();
            Give(p[0], "Landmines");
            // The target moves to x = 20 so the bullet does not strike it.
            Place(p[1], 20f);
            // Aiming slightly down makes the bullet come to ground right of the shooter, where the
            // mine is expected.
            p[0].data.input.aimDirection = new Vector3(1f, -0.2f, 0f).normalized;
            Host.Shoot(p[0]);
            EngineLoop.Run(0.5f);
            var mine = Object.FindObjectOfType<Landmine>();
            Assert.NotNull(mine);
            float before = p[1].data.health;
            Assert.True(mine.transform.position.x > 0f);
            // Stepping the target onto the mine's x sets it off, and the mine is then gone.
            Place(p[1], mine.transform.position.x);
            EngineLoop.Run(0.3f);
            Assert.True(p[1].data.health < before);
            Assert.Null(Object.FindObjectOfType<Landmine>());
        }

        [Fact]
        public void MarkedTargetMakesTheNextHitsHurtAQuarterMore()
        {
            var p = Duel();
            p[1].data.maxHealth = p[1].data.health = 1000f;
            Give(p[0], "Marked Target");
            float first = Shoot(p[0], p[1]);
            // The second hit lands on a marked target and costs 25 % more than the first.
            Near(first * 1.25f, Shoot(p[0], p[1]));
            EngineLoop.Run(4.5f);
            // After 4.5 s the mark has lapsed, and a hit costs the plain amount again.
            Near(first, Shoot(p[0], p[1]));
        }

        [Fact]
        public void UnnervingPresencePullsTheTargetInAndSilencesItNearby()
        {
            var p = Duel();
            Give(p[0], "Unnerving Presence");
            // At x = 1.5 the target stands 4.5 from the shooter.
            Place(p[1], 1.5f);
            Shoot(p[0], p[1], 0f);
            // Negative x velocity right after the hit is the pull toward the shooter at x = -3.
            Assert.True(p[1].data.playerVel.velocity.x < 0f);
            EngineLoop.Run(0.3f);
            Assert.True(p[1].data.isSilenced);
            // At x = 12 the target is far enough away that the silence lifts within half a second.
            Place(p[1], 12f);
            EngineLoop.Run(0.5f);
            Assert.False(p[1].data.isSilenced);
        }
    
        [Theory]
        [InlineData("Cheap Shot")]
        [InlineData("Stopping Power")]
        [InlineData("Shrink Ray")]
        [InlineData("Hit and Run")]
        [InlineData("Marked Target")]
        public void ABlockedBulletTriggersNoHitEffect(string card)
        {
            // Every card runs the same full set of checks, so a blocked shot that triggers any
            // listed effect fails, whichever card caused it; the shot must also cost no health.
            var p = Duel();
            Give(p[0], card);
            p[1].data.input.shieldWasPressed = true;
            Assert.Equal(0f, Shoot(p[0], p[1], 0.1f));
            Assert.False(p[1].data.isSilenced);
            Assert.Equal(1f, p[1].data.stats.movementSpeed);
            Assert.Null(p[0].GetComponent<HitAndRunBoost>());
            Assert.Null(p[1].GetComponent<ShrinkEffect>());
            Assert.Null(p[1].GetComponent<MarkMono>());
        }
    }
}
