/*
 * Checks the cards that react to damage and death by having one player shoot the other, then
 * reading health, speed, shields and flags. Duel, Give, Shoot, Place and Near come in through the
 * static import of HitCardTests. Each test builds a fresh duel, hands out cards, and compares what
 * Shoot returns with a multiple of the gun's base damage. Tests of a merged card run the engine
 * 1.5 s after giving its parts, then check the card list. Tough gives the player being shot a
 * roomy pool, so a run of hits is measured without a death.
 */
using System.Linq;
using LanroRex.Cards;
using UnityEngine;
using Xunit;
using static LanroRex.Tests.HitCardTests;

namespace LanroRex.Tests
{
    /// <summary>The damage-taken and death cards, hurt by real bullets fired by the other player.</summary>
    public class DamageCardTests
    {

        /// <summary>
        /// Sets max and current health to hp (1000 by default) in one chained assignment, so
        /// measured hits come off a full pool.
        /// </summary>
        private static void Tough(Player p, float hp = 1000f) => p.data.maxHealth = p.data.health = hp;

        [Fact]
        public void BulletproofVestHalvesTheFirstTwoHitsOfEachPoint()
        {
            var p = Duel();
            Give(p[1], "Bulletproof Vest");
            Tough(p[1]);
            // A plain hit's expected size: the gun's base damage scaled by its damage stat.
            float full = Gun.BaseDamage * p[0].data.weaponHandler.gun.damage;
            Near(full / 2f, Shoot(p[0], p[1]));
            Near(full / 2f, Shoot(p[0], p[1]));
            // The third hit of the point is no longer halved.
            Near(full, Shoot(p[0], p[1]));
            // A new point plus one engine step starts the count again, so the next hit is halved
            // once more.
            Host.NewPoint();
            EngineLoop.Step();
            Near(full / 2f, Shoot(p[0], p[1]));
        }

        [Fact]
        public void ThornsSendThirtyPercentBackToAShooterWithinEight()
        {
            var p = Duel();
            // Two copies are given, so the expected return is 2 × 30 % = 60 % of the hit.
            Give(p[1], "Thorns", 2);
            Tough(p[1]);
            float hit = Shoot(p[0], p[1]);
            // The shooter's lost health is compared with 0.6 of the hit the target took.
            Near(hit * 0.6f, p[0].data.maxHealth - p[0].data.health);
            // Health is refilled and the shooter moved to x = -7; the test expects nothing
            // reflected from there.
            p[0].data.health = p[0].data.maxHealth;
            Place(p[0], -7f);
            Shoot(p[0], p[1]);
            Assert.Equal(p[0].data.maxHealth, p[0].data.health);
        }

        [Fact]
        public void DavidComesFromGiantSlayerAndMightySmallAndAddsFifteenPercentOfTheTargetsMaxHealth()
        {
            var p = Duel();
            Give(p[0], "Giant Slayer");
            Give(p[0], "Mighty Small");
            // Waiting 1.5 s lets the two parts merge, which the single "David" entry then
            // confirms.
            EngineLoop.Run(1.5f);
            Assert.Equal(new[] { "David" }, p[0].data.currentCards.Select(c => c.cardName));
            // The bonus tracks the target's max health: 15 % of 200 is 30 and of 1000 is 150, so
            // the second shot should exceed the first by 120.
            Tough(p[1], 200f);
            float small = Shoot(p[0], p[1]);
            Tough(p[1], 1000f);
            Near(small + 120f, Shoot(p[0], p[1]));
        }

        [Fact]
        public void SafetyGogglesSoftenYourOwnBouncedBullet()
        {
            var p = Duel();
            Give(p[0], "Safety Goggles", 2);
            // The shooter stands at x = -27 and fires left, so its bullet can bounce back into
            // itself; the other player is moved to x = 20, away from that path.
            Place(p[0], -27f);
            Place(p[1], 20f);
            float full = Gun.BaseDamage * p[0].data.weaponHandler.gun.damage;
            // The shooter is passed as its own target; with two copies the expected share is 0.49
            // of a full hit.
            Near(full * 0.49f, Shoot(p[0], p[0], aim: Vector3.left));
        }

        [Fact]
        public void IronWillShrugsOffSilencesAndStuns()
        {
            var p = Duel();
            Give(p[0], "Cheap Shot");
            // Cheap Shot and seven Punchy Bullets load the shot with effects; the target stands at
            // x = -1 so the hit lands.
            Give(p[0], "Punchy Bullets", 7);
            Give(p[1], "Iron Will");
            Tough(p[1]);
            Place(p[1], -1f);
            Shoot(p[0], p[1], 0f);
            // Lost health proves the hit landed, so the false flags below come from Iron Will
            // rather than from a miss.
            Assert.True(p[1].data.health < p[1].data.maxHealth);
            Assert.False(p[1].data.isSilenced);
            Assert.False(p[1].data.isStunned);
        }

        [Fact]
        public void MeatBagCannotBePushed()
        {
            var p = Duel();
            Give(p[1], "Meat Bag");
            // Meat Bag sets max health to 433, checked to whole units.
            Assert.Equal(433f, p[1].data.maxHealth, 0);
            Assert.True(Shoot(p[0], p[1], 0f) > 0f);
            // After a landed hit, horizontal velocity must still be zero to two decimals.
            Assert.Equal(0f, p[1].data.playerVel.velocity.x, 2);
        }

        [Fact]
        public void TortoiseShellHalvesDamageWhileStandingStillOnly()
        {
            var p = Duel();
            Give(p[1], "Tortoise Shell");
            Tough(p[1]);
            float full = Gun.BaseDamage * p[0].data.weaponHandler.gun.damage;
            // 0.3 s with no input lets the target settle to standing still.
            EngineLoop.Run(0.3f);
            Near(full / 2f, Shoot(p[0], p[1], 0f));
            Assert.Equal(0f, p[1].data.playerVel.velocity.x, 2);
            // Moving right for 0.3 s puts the target in motion, and the next hit lands in full.
            p[1].data.input.direction = Vector3.right;
            EngineLoop.Run(0.3f);
            Near(full, Shoot(p[0], p[1], 0f));
        }

        [Fact]
        public void AncientTurtleComesFromTrollRegenerationAndTortoiseShellAndRegenerates()
        {
            var p = Duel();
            Give(p[1], "Troll Regeneration");
            Give(p[1], "Tortoise Shell");
            EngineLoop.Run(1.5f);
            Assert.Equal(new[] { "Ancient Turtle" }, p[1].data.currentCards.Select(c => c.cardName));
            // Regeneration and max health are read before Tough raises max health to 1000.
            float regen = p[1].data.healthHandler.regeneration, max = p[1].data.maxHealth;
            Tough(p[1]);
            EngineLoop.Step();
            // One step later the regeneration gain should be a tenth of the max-health rise, e.g.
            // a rise from 300 to 1000 gives 70.
            Near(0.1f * (1000f - max), p[1].data.healthHandler.regeneration - regen);
            p[1].data.healthHandler.regeneration = 0f; // only the hit is measured below
            float full = Gun.BaseDamage * p[0].data.weaponHandler.gun.damage;
            // A hit on the standing holder takes 0.3 of full damage.
            Near(full * 0.3f, Shoot(p[0], p[1], 0f));
        }

        [Fact]
        public void BerserkerRagesFasterWithEachHitUpToFiveAndCalmsAfterFourSeconds()
        {
            var p = Duel();
            Give(p[1], "Berserker");
            Tough(p[1], 10000f);
            // Each hit adds 0.15 to movement speed.
            Shoot(p[0], p[1], 0.05f);
            Assert.Equal(1.15f, p[1].data.stats.movementSpeed, 3);
            Shoot(p[0], p[1], 0.05f);
            Assert.Equal(1.3f, p[1].data.stats.movementSpeed, 3);
            // Four more hits make six, but the rise stops at five: 1 + 5 × 0.15 = 1.75.
            for (int i = 0; i < 4; i++) Shoot(p[0], p[1], 0.05f);
            Assert.Equal(1.75f, p[1].data.stats.movementSpeed, 3);
            // 4.2 s without hits returns speed to 1.
            EngineLoop.Run(4.2f);
            Assert.Equal(1f, p[1].data.stats.movementSpeed, 3);
        }

        [Fact]
        public void LastStandLeavesOneHealthThenTwoSecondsOfSafetyOncePerLife()
        {
            var p = Duel();
            Give(p[1], "Last Stand");
            // At 10 health the shot would be lethal; Last Stand leaves 1.
            p[1].data.health = 10f;
            Shoot(p[0], p[1], 0f);
            Assert.Equal(1f, p[1].data.health);
            // A second hit inside the safe window changes nothing.
            Shoot(p[0], p[1], 0f);
            Assert.Equal(1f, p[1].data.health);
            // After 2 s the window has closed and the same shot kills.
            EngineLoop.Run(2f);
            Shoot(p[0], p[1], 0f);
            Assert.True(p[1].data.dead);
            EngineLoop.Run(2.5f); // the sandbox revives, which recharges it
            Assert.False(p[1].data.dead);
            // After the revive, the once-per-life save works again.
            p[1].data.health = 10f;
            Shoot(p[0], p[1], 0f);
            Assert.Equal(1f, p[1].data.health);
        }

        [Fact]
        public void BorrowedTimeComesFromAdrenalineAndDenialOfDeathAndDrainsAfterTheLethalHit()
        {
            var p = Duel();
            Give(p[1], "Adrenaline");
            Give(p[1], "Denial of Death");
            EngineLoop.Run(1.5f);
            Assert.Equal(new[] { "Borrowed Time" }, p[1].data.currentCards.Select(c => c.cardName));
            // At 5 health the hit is lethal, yet the merged card keeps the target alive.
            p[1].data.health = 5f;
            Shoot(p[0], p[1], 0f);
            Assert.False(p[1].data.dead);
            // Health jumps to within 20 % of max, then drains: 60–90 % after 1 s, and death within
            // 6 s more.
            Near(p[1].data.maxHealth, p[1].data.health, 0.2f * p[1].data.maxHealth);
            EngineLoop.Run(1f);
            Assert.InRange(p[1].data.health / p[1].data.maxHealth, 0.6f, 0.9f);
            EngineLoop.Run(6f);
            Assert.True(p[1].data.dead);
        }

        [Fact]
        public void DenialOfDeathRagesUnhurtForFourSecondsThenBlowsUpAndDies()
        {
            var p = Duel();
            Give(p[1], "Denial of Death");
            // The shooter gets a big pool so it survives the blast checked at the end.
            Tough(p[0]);
            p[1].data.health = 1f;
            // At 1 health the first shot would kill; instead the rage starts with speed 1.3.
            Shoot(p[0], p[1], 0.5f);
            Assert.False(p[1].data.dead);
            Assert.Equal(1.3f, p[1].data.stats.movementSpeed, 3);
            float health = p[1].data.health;
            // While raging, further hits leave health untouched and the raging player's own shots
            // deal nothing.
            Shoot(p[0], p[1], 0.5f);
            Assert.Equal(health, p[1].data.health);
            Assert.Equal(0f, Shoot(p[1], p[0], 0.5f));
            // The shooter is put 3 units left of the raging player, within reach of the blast that
            // comes within 3.5 s.
            Place(p[0], p[1].transform.position.x - 3f);
            EngineLoop.Run(3.5f);
            Assert.True(p[1].data.dead);
            Assert.True(p[0].data.health < p[0].data.maxHealth);
        }

        [Fact]
        public void CallOfTheVoidOpensABlackHoleUntilTheRevive()
        {
            var p = Duel();
            Give(p[1], "Call of the Void");
            // The card grants exactly one respawn.
            Assert.Equal(1, p[1].data.stats.remainingRespawns);
            p[1].data.health = 1f;
            // A lethal hit starts the respawn, and a SingularityHole is present in the scene.
            Shoot(p[0], p[1], 0.1f);
            Assert.True(p[1].data.healthHandler.isRespawning);
            Assert.NotEmpty(Object.FindObjectsOfType<SingularityHole>());
            // 2.5 s later the player is back and every hole is gone.
            EngineLoop.Run(2.5f);
            Assert.False(p[1].data.dead);
            Assert.Empty(Object.FindObjectsOfType<SingularityHole>());
        }

        [Fact]
        public void CannibalismLeavesAGraveThatFeedsAHolderStandingOnIt()
        {
            var p = Duel();
            Give(p[0], "Cannibalism");
            p[1].data.health = 1f;
            Shoot(p[0], p[1], 0.1f);
            Assert.True(p[1].data.dead);
            // Exactly one live grave is expected; destroyed entries in GraveMono.All compare equal
            // to null and are filtered out.
            var grave = Assert.Single(GraveMono.All.Where(g => g != null));
            p[0].data.health = 10f;
            // The holder drops to 10 health and is placed on the grave's x and y.
            Place(p[0], grave.transform.position.x, grave.transform.position.y);
            EngineLoop.Run(1f);
            // After 1 s on the grave it must have gained more than 15 % of max health.
            Assert.True(p[0].data.health > 10f + 0.15f * p[0].data.maxHealth);
            EngineLoop.Run(8f); // full, then the excess becomes a shield of at most half the max HP
            Near(0.5f * p[0].data.maxHealth, Effects.ShieldMono.Of(p[0]).Amount, 1f);
        }

        [Fact]
        public void HaymakerChargesFromDamageTakenAndReleasesItInTheNextShot()
        {
            var p = Duel();
            Give(p[0], "Haymaker");
            Tough(p[1]);
            // Two hits taken charge the card, and 4.2 s pass before the charged shot.
            Shoot(p[1], p[0], 0f);
            Shoot(p[1], p[0], 0f);
            EngineLoop.Run(4.2f);
            // Half the holder's max health is the bonus expected on top of a plain shot.
            float bar = 0.5f * p[0].data.maxHealth, plain = Gun.BaseDamage * p[0].data.weaponHandler.gun.damage;
            // In the air, so the doubled bullet clears the floor.
            Place(p[0], -3f, 0f);
            Place(p[1], 3f, 0f);
            Near(plain + bar, Shoot(p[0], p[1], 0f));
            // Both are placed again because the first hit moved them; this next shot carries no
            // bonus.
            Place(p[0], -3f, 0f);
            Place(p[1], 3f, 0f);
            Near(plain, Shoot(p[0], p[1], 0f));
        }

        [Fact]
        public void SoulHarvesterExecutesBelowAQuarterAndRefillsTheShooterWithAShield()
        {
            var p = Duel();
            Give(p[0], "Soul Harvester");
            // The shooter starts at 20 health, so the refill to max is visible.
            p[0].data.health = 20f;
            Tough(p[1]);
            // The target holds 300 of a 1000 max, and the test expects this one shot to kill it.
            p[1].data.health = 300f;
            Shoot(p[0], p[1], 2f);
            Assert.True(p[1].data.dead);
            Assert.Equal(p[0].data.maxHealth, p[0].data.health);
            Near(0.5f * p[0].data.maxHealth, Effects.ShieldMono.Of(p[0]).Amount, 1f);
        }
    }
}
