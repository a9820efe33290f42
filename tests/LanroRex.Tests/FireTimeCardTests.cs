/*
 * Checks the cards that change a shot at the moment it is fired, by pulling the game's own trigger
 * and watching bullets, ammo and the target's health. Duel and Versus build a two-player scene
 * with the bots off, and Hover pins the pair in mid-air without gravity. Fire waits out cooldown
 * and reload before aiming and shooting, while Damage resets the target to a 100000 pool, fires
 * and steps until the bullets are gone. Expectations are written as multiples of Plain, mostly to
 * one decimal place. Cards with random rolls are checked over many shots against ranges instead of
 * exact values.
 */
using System.Collections.Generic;
using System.Linq;
using LanroRex.Cards;
using LanroRex.Effects;
using UnityEngine;
using Xunit;

namespace LanroRex.Tests
{
    /// <summary>The fire-time cards, fired through the game's gun (input → Gun.Attack → BulletInit → the plug-in).</summary>
    public class FireTimeCardTests
    {
        /// <summary>A sandbox with two players hovering 8 u apart, their bots off; player 0 holds the cards.</summary>
        private static List<Player> Duel(params string[] cards)
        {
            // A fresh sandbox game; bots are switched off so only the input the tests set moves
            // the players.
            var players = Host.Fresh(sandbox: true);
            foreach (Player p in players) p.GetComponent<PlayerAIBot>().enabled = false;
            foreach (string card in cards) Host.Give(players[0], card);
            // Hover runs last, after the cards are given, so the pair starts each test from fixed
            // positions.
            Hover(players, 8f);
            return players;
        }

        /// <summary>Both players hover (no gravity) at the given distance apart, mid-air.</summary>
        private static void Hover(List<Player> players, float apart)
        {
            // Gravity is zeroed on every player, so the positions set below hold while the test
            // fires.
            foreach (Player p in players) p.GetComponent<Gravity>().gravityForce = 0f;
            // Both sit at y = -9, split evenly around x = 0: at 8 apart, player 0 is at -4 and
            // player 1 at 4.
            players[0].transform.position = new Vector3(-apart / 2f, -9f, 0f);
            players[1].transform.position = new Vector3(apart / 2f, -9f, 0f);
            // One engine step lets the new positions take effect before anything fires.
            EngineLoop.Step();
        }

        /// <summary>A versus game, bots off, where player 0 picks the card (player 1 Big Mag); the pair hovers once the battle is on.</summary>
        private static List<Player> Versus(string card)
        {
            var players = Host.Fresh();
            foreach (Player p in players) p.GetComponent<PlayerAIBot>().enabled = false;
            // GameSetup.Wanted holds a queue of picks per player index; each queue here holds one
            // card.
            GameSetup.Wanted[0] = new Queue<string>(new[] { card });
            GameSetup.Wanted[1] = new Queue<string>(new[] { "Big Mag" });
            // Host.FirstFight plays through the picks to the first battle, and only then is the
            // pair hovered.
            Host.FirstFight();
            Hover(players, 8f);
            return players;
        }

        /// <summary>One pull of the trigger toward the target (or a point); the bullets it fired.</summary>
        private static List<ProjectileHit> Fire(Player shooter, Player target, Vector3? at = null)
        {
            Gun gun = shooter.data.weaponHandler.gun;
            // Steps until the gun is neither reloading nor inside its cooldown, bounded at 500
            // steps.
            for (int i = 0; i < 500 && (gun.isReloading || gun.sinceAttack < gun.usedCooldown); i++) EngineLoop.Step();
            // Aim is the normalised vector from shooter to the target, or to the given point when
            // one is passed.
            shooter.data.input.aimDirection = ((at ?? target.transform.position) - shooter.transform.position).normalized;
            return Host.Shoot(shooter);
        }

        /// <summary>Health the target lost from one shot (a big health pool, so it lives).</summary>
        private static float Damage(Player shooter, Player target, Vector3? at = null)
        {
            // Health is reset on every call, so each measurement starts from the same 100000.
            target.data.maxHealth = target.data.health = 100000f;
            List<ProjectileHit> shot = Fire(shooter, target, at);
            // A pull that produced no bullet fails here instead of reading as zero damage.
            Assert.NotEmpty(shot);
            // Steps until every bullet compares equal to null, as Unity reports destroyed objects,
            // for at most 50 steps.
            for (int i = 0; i < 50 && shot.Any(b => b != null); i++) EngineLoop.Step();
            return 100000f - target.data.health;
        }

        /// <summary>Fires until the magazine loaded before the picks is empty, then waits out the reload.</summary>
        private static void Drain(Player shooter, Player target)
        {
            Gun gun = shooter.data.weaponHandler.gun;
            // Pulls stop at the first reload or after 40.
            for (int i = 0; i < 40 && !gun.isReloading; i++) Fire(shooter, target);
            // Then the reload is waited out, plus a further 0.5 s.
            for (int i = 0; i < 500 && gun.isReloading; i++) EngineLoop.Step();
            EngineLoop.Run(0.5f);
        }

        /// <summary>The damage one shot would do without card effects at fire time.</summary>
        private static float Plain(Player shooter)
        {
            Gun gun = shooter.data.weaponHandler.gun;
            // Base damage times the gun's damage and bullet-damage multipliers; the tests expect
            // fire-time cards to scale this.
            return Gun.BaseDamage * gun.damage * gun.bulletDamageMultiplier;
        }

        [Fact]
        public void AdrenalineHitsHarderTheMoreHealthIsMissing()
        {
            var players = Duel("Adrenaline");
            // At full health nothing is missing, so damage is plain; at half health it is 1.5
            // times plain.
            Assert.Equal(Plain(players[0]), Damage(players[0], players[1]), 1);
            players[0].data.health = players[0].data.maxHealth * 0.5f;
            Assert.Equal(Plain(players[0]) * 1.5f, Damage(players[0], players[1]), 1);
        }

        [Fact]
        public void MightySmallTurnsLostSizeIntoDamage()
        {
            var players = Duel("Mighty Small");
            // Expected at 1.45 times plain with no other setup.
            Assert.Equal(Plain(players[0]) * 1.45f, Damage(players[0], players[1]), 1);
        }

        [Fact]
        public void MomentumAddsBonusSpeedToDamageOnlyWhileMoving()
        {
            var players = Duel("Momentum");
            Assert.Equal(Plain(players[0]), Damage(players[0], players[1]), 1);
            // Moved to x = -8 so there is room to run right for 0.3 s; the moving shot is expected
            // at 1.2 times plain.
            players[0].transform.position = new Vector3(-8f, -9f, 0f);
            players[0].data.input.direction = Vector3.right;
            EngineLoop.Run(0.3f);
            Assert.Equal(Plain(players[0]) * 1.2f, Damage(players[0], players[1]), 1);
        }

        [Fact]
        public void OneIsEnoughHoldsOneRoundThatHitsHarderAndReloadsSlower()
        {
            var players = Duel();
            GunAmmo ammo = players[0].data.weaponHandler.gun.GetComponentInChildren<GunAmmo>();
            // Reload time is read before the card is given, as the baseline for the 1.3 factor.
            float reload = ammo.ReloadTime();
            Host.Give(players[0], "One is Enough");
            // Firing the old magazine empty starts a reload whose counter should be 1.3 times the
            // old reload time.
            for (int i = 0; i < 40 && !players[0].data.weaponHandler.gun.isReloading; i++) Fire(players[0], players[1]);
            Assert.Equal(reload * 1.3f, ammo.reloadCounter, 1);
            // After the drain, the new magazine holds one round.
            Drain(players[0], players[1]);
            Assert.Equal(1, ammo.currentAmmo);
            // That round deals 1.6 times plain and empties the magazine, so the gun is reloading
            // right after.
            Assert.Equal(Plain(players[0]) * 1.6f, Damage(players[0], players[1]), 1);
            Assert.True(players[0].data.weaponHandler.gun.isReloading);
        }

        [Fact]
        public void TailwindSpeedsBulletsByHalfTheMoveSpeedBonus()
        {
            var players = Duel("Tailwind");
            Gun gun = players[0].data.weaponHandler.gun;
            // Single asserts that one pull fired exactly one bullet.
            ProjectileHit bullet = Fire(players[0], players[1]).Single();
            // The launch force should be 1.05 times the plain launch speed, base speed times
            // projectile speed.
            Assert.Equal(Gun.BaseSpeed * gun.projectileSpeed * 1.05f, bullet.move.localForce.magnitude, 1);
        }

        [Theory]
        [InlineData(1, 1.5f)]
        [InlineData(2, 2.25f)]
        public void HeavyRoundsGrowsBulletsWithoutAddingDamageOrForce(int copies, float size)
        {
            // One copy grows the bullet to 1.5, and two multiply it again: 1.5 × 1.5 = 2.25.
            var players = Duel(Enumerable.Repeat("Heavy Rounds", copies).ToArray());
            // Damage stays plain whatever the size.
            Assert.Equal(Plain(players[0]), Damage(players[0], players[1]), 1);
            ProjectileHit bullet = Fire(players[0], players[1]).Single();
            // One step so the bullet's scale has been applied before it is read.
            EngineLoop.Step();
            Assert.Equal(size, bullet.transform.localScale.x, 2);
            // The game's push grows with the size squared; the plug-in takes that back.
            Assert.Equal(500f * players[0].data.weaponHandler.gun.knockback, bullet.force, 1);
        }

        [Fact]
        public void DiscoRoundsGivesEachBulletItsOwnColourAndSpeed()
        {
            var players = Duel("Disco Rounds");
            Gun gun = players[0].data.weaponHandler.gun;
            var speeds = new List<float>();
            var colours = new HashSet<Color>();
            for (int i = 0; i < 6; i++)
            {
                ProjectileHit bullet = Fire(players[0], players[1]).Single();
                // Each speed is stored as a ratio to the plain launch speed.
                speeds.Add(bullet.move.localForce.magnitude / (Gun.BaseSpeed * gun.projectileSpeed));
                colours.Add(bullet.GetComponent<SpawnedAttack>().color);
            }
            // All six ratios fall between 0.6 and 3, and at least five speeds and five colours
            // differ.
            Assert.All(speeds, v => Assert.InRange(v, 0.6f, 3f));
            Assert.True(speeds.Distinct().Count() >= 5 && colours.Count >= 5);
        }

        [Fact]
        public void RussianRouletteSometimesFiresABigRedFourfoldBullet()
        {
            var players = Duel("Russian Roulette");
            float plain = Plain(players[0]);
            // 24 shots, each turned into a ratio of plain damage.
            var dealt = Enumerable.Range(0, 24).Select(_ => Damage(players[0], players[1]) / plain).ToList();
            // Every ratio is 1 or 4 within 0.01; the message prints the value that failed.
            Assert.All(dealt, d => Assert.True(Mathf.Abs(d - 1f) < 0.01f || Mathf.Abs(d - 4f) < 0.01f, d.ToString()));
            // Between 1 and 10 of the 24 must be the fourfold shot.
            Assert.InRange(dealt.Count(d => d > 2f), 1, 10);
        }

        [Fact]
        public void JackpotComesFromItsComboAndSpinsEachBullet()
        {
            var players = Duel("Coin Flip", "Gambler's Mag", "Russian Roulette");
            // 1.5 s lets the three cards merge into Jackpot; Hover then places the pair again.
            EngineLoop.Run(1.5f);
            Hover(players, 8f);
            Assert.Equal(new[] { "Jackpot" }, players[0].data.currentCards.Select(c => c.cardName));
            float plain = Plain(players[0]);
            var dealt = Enumerable.Range(0, 24).Select(_ => Damage(players[0], players[1]) / plain).ToList();
            // Each ratio must be one of 1, 3, 6 or 20, and at least one must be above 2.
            Assert.All(dealt, d => Assert.True(new[] { 1f, 3f, 6f, 20f }.Any(m => Mathf.Abs(d - m) < 0.01f), d.ToString()));
            Assert.Contains(dealt, d => d > 2f);
        }

        [Fact]
        public void BlockThisMakesEveryFourthBulletAnUnblockableDoubleBoulder()
        {
            var players = Duel("Block this!");
            float plain = Plain(players[0]);
            // The first three bullets are plain.
            for (int i = 0; i < 3; i++) Assert.Equal(plain, Damage(players[0], players[1]), 1);
            // The target then blocks, and the fourth bullet still lands at twice plain.
            players[1].data.input.shieldWasPressed = true;
            Assert.Equal(plain * 2f, Damage(players[0], players[1]), 1);
        }

        [Fact]
        public void RockKnocksOutWithEveryThirdBullet()
        {
            var players = Duel("Rock");
            // The first two hits leave the target unstunned.
            for (int i = 0; i < 2; i++)
            {
                Damage(players[0], players[1]);
                Assert.False(players[1].data.isStunned);
            }
            // The third bullet carries a RockBullet component.
            Assert.NotNull(Fire(players[0], players[1]).Single().GetComponent<RockBullet>());
            // Up to 10 steps for it to arrive and stun; the stun is over within the following
            // second.
            for (int i = 0; i < 10 && !players[1].data.isStunned; i++) EngineLoop.Step();
            Assert.True(players[1].data.isStunned);
            EngineLoop.Run(1f);
            Assert.False(players[1].data.isStunned);
        }

        [Fact]
        public void KegLauncherNeverUsesAmmoAndEveryFourthBulletExplodes()
        {
            var players = Duel("Keg Launcher");
            GunAmmo ammo = players[0].data.weaponHandler.gun.GetComponentInChildren<GunAmmo>();
            float plain = Plain(players[0]);
            // Three plain shots, after which the magazine is still full.
            for (int i = 0; i < 3; i++) Assert.Equal(plain, Damage(players[0], players[1]), 1);
            Assert.Equal(ammo.maxAmmo, ammo.currentAmmo);
            // The fourth explodes and deals more than 1.5 times plain.
            Assert.True(Damage(players[0], players[1]) > plain * 1.5f);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void SilverBulletBoostsTheLastRoundOfTheMagazineByEachCopy(int copies)
        {
            var players = Duel(Enumerable.Repeat("Silver Bullet", copies).ToArray());
            float plain = Plain(players[0]);
            Assert.Equal(plain, Damage(players[0], players[1]), 1);
            Assert.Equal(plain, Damage(players[0], players[1]), 1);
            // Only the third shot is boosted: twice plain with one copy, three times with two.
            Assert.Equal(plain * (1 + copies), Damage(players[0], players[1]), 1);
        }

        [Fact]
        public void StreetSmartThrowsTheEmptyMagazineAtTheTarget()
        {
            var players = Duel("Street Smart");
            // Three shots empty the default magazine, which the card then throws.
            for (int i = 0; i < 3; i++) Damage(players[0], players[1]);
            float before = players[1].data.health;
            // Aim tilts slightly upward before the 1.5 s wait in which the magazine reaches player
            // 1.
            players[0].data.input.aimDirection = new Vector3(1f, 0.1f, 0f).normalized;
            EngineLoop.Run(1.5f);
            Assert.True(players[1].data.health < before);
            // Host.Log keeps the plug-in's log lines, so the hit is checked there as well as on
            // health.
            Assert.Contains("Street Smart: player 0's magazine hit player 1", string.Join("\n", Host.Log));
        }

        [Fact]
        public void RailgunNeverReloads()
        {
            var players = Duel("Railgun");
            GunAmmo ammo = players[0].data.weaponHandler.gun.GetComponentInChildren<GunAmmo>();
            // Five pulls leave the magazine full and no reload started.
            for (int i = 0; i < 5; i++) Fire(players[0], players[1]);
            Assert.Equal(ammo.maxAmmo, ammo.currentAmmo);
            Assert.False(players[0].data.weaponHandler.gun.isReloading);
        }

        [Theory]
        [InlineData("Big Mag", 6)]
        [InlineData("Uzi", 21)]
        [InlineData("Flamethrower", 14)]
        public void RevolverCapsTheMagazineAtSixUnlessAnotherGunLookLiftsIt(string other, int rounds)
        {
            // Revolver plus a second gun look; Drain loads the magazine whose size is then read.
            var players = Duel("Revolver", other);
            GunAmmo ammo = players[0].data.weaponHandler.gun.GetComponentInChildren<GunAmmo>();
            Drain(players[0], players[1]);
            // With Big Mag the magazine holds 6, with Uzi 21 and with Flamethrower 14.
            Assert.Equal(rounds, ammo.currentAmmo);
            // rounds − 1 shots keep the gun firing; the last one starts the reload.
            for (int i = 0; i < rounds - 1; i++) Fire(players[0], players[1]);
            Assert.False(players[0].data.weaponHandler.gun.isReloading);
            Fire(players[0], players[1]);
            Assert.True(players[0].data.weaponHandler.gun.isReloading);
        }

        [Fact]
        public void DoubleTapSometimesFiresAFreeSecondShot()
        {
            var players = Duel("Double Tap");
            Gun gun = players[0].data.weaponHandler.gun;
            const int pulls = 24;
            // 24 pulls, then 0.3 s for any delayed second shot to go off.
            for (int i = 0; i < pulls; i++) Fire(players[0], players[1]);
            EngineLoop.Run(0.3f);
            // soundGun.shotsPlayed counts every shot, so the extras over 24 must number 2 to 12.
            Assert.InRange(gun.soundGun.shotsPlayed - pulls, 2, 12);
        }

        [Fact]
        public void GamblersMagReloadsARandomAmountThatMayPassTheMax()
        {
            var players = Duel("Gambler's Mag");
            GunAmmo ammo = players[0].data.weaponHandler.gun.GetComponentInChildren<GunAmmo>();
            var loads = new List<int>();
            for (int i = 0; i < 4; i++)
            {
                // Each Drain ends in a fresh reload, and the amount it loaded is kept.
                Drain(players[0], players[1]);
                loads.Add(ammo.currentAmmo);
            }
            // Loads lie between 1 and 9; they must vary, and not all equal the usual 3.
            Assert.All(loads, n => Assert.InRange(n, 1, 9));
            Assert.True(loads.Distinct().Count() > 1 && loads.Any(n => n != 3), string.Join(",", loads));
            // The first load appears in the log against a max of 3.
            Assert.Contains($"Gambler's Mag: player 0 reloads {loads[0]} (max 3)", string.Join("\n", Host.Log));
        }

        /// <summary>Seconds the next reload takes, from the shot that empties the magazine.</summary>
        private static float ReloadSeconds(Player shooter, Player target)
        {
            Gun gun = shooter.data.weaponHandler.gun;
            for (int i = 0; i < 20 && !gun.isReloading; i++) Fire(shooter, target);
            int steps = 0;
            // Steps are counted while the gun reloads, up to 500.
            for (; steps < 500 && gun.isReloading; steps++) EngineLoop.Step();
            // Each step counts as 0.02 s, so 40 steps read as 0.8 s.
            return steps * 0.02f;
        }

        [Fact]
        public void TacticalReloadSpeedsUpTheFirstThreeReloadsOfTheFight()
        {
            var players = Duel("Tactical Reload");
            var times = Enumerable.Range(0, 4).Select(_ => ReloadSeconds(players[0], players[1])).ToList();
            // The first three reloads take about 0.8 s, the fourth the usual 2 s.
            Assert.All(times.Take(3), t => Assert.Equal(0.8f, t, 0.05f));
            Assert.Equal(2f, times[3], 0.05f);
        }

        [Fact]
        public void PremeditationTurnsReloadTimeIntoDamageForTheNextMagazine()
        {
            var players = Duel("Premeditation");
            float plain = Plain(players[0]);
            Drain(players[0], players[1]);
            // A 3.00 s reload is logged as +90 %, i.e. 30 % per second, and the next shot deals
            // 1.9 times plain.
            Assert.Contains("Premeditation: player 0 reloaded for 3.00s -> +90 % damage", string.Join("\n", Host.Log));
            Assert.Equal(plain * 1.9f, Damage(players[0], players[1]), 1);
        }

        [Fact]
        public void OneMoreBoostsHitsInAStreakAndAMissCostsTenPercent()
        {
            var players = Duel("One More...");
            float plain = Plain(players[0]);
            // Hits in a streak deal twice plain.
            Assert.Equal(plain * 2f, Damage(players[0], players[1]), 1);
            Assert.Equal(plain * 2f, Damage(players[0], players[1]), 1);
            // Aiming at (-4, 10) misses, so 0 damage is read; after 0.5 s the next hit deals 0.9
            // times plain.
            Assert.Equal(0f, Damage(players[0], players[1], new Vector3(-4f, 10f, 0f)));
            EngineLoop.Run(0.5f);
            Assert.Equal(plain * 0.9f, Damage(players[0], players[1]), 1);
        }

        [Theory]
        [InlineData(4f, 1.6f)]
        [InlineData(20f, 1f)]
        public void PointBlankBoostsOnlyCloseHits(float apart, float factor)
        {
            var players = Duel("Point Blank");
            Hover(players, apart);
            Assert.Equal(Plain(players[0]) * factor, Damage(players[0], players[1]), 1);
        }

        [Fact]
        public void RazorSharpCutsOnlyANearMiss()
        {
            var players = Duel("Razor Sharp");
            // A bullet passing 1.1 above the target's centre deals 0.4 times plain; at 2.5 above
            // it deals nothing.
            Assert.Equal(Plain(players[0]) * 0.4f, Damage(players[0], players[1], players[1].transform.position + Vector3.up * 1.1f), 1);
            Assert.Equal(0f, Damage(players[0], players[1], players[1].transform.position + Vector3.up * 2.5f));
        }

        [Fact]
        public void WraparoundBringsABulletBackFromTheOtherSide()
        {
            var players = Duel("Wraparound");
            Gun gun = players[0].data.weaponHandler.gun;
            // With gravity off the bullet flies straight left, away from the target, so any damage
            // must arrive from the other side.
            gun.gravity = 0f;
            Assert.Equal(Plain(players[0]), Damage(players[0], players[1], players[0].transform.position + Vector3.left), 1);
        }

        [Fact]
        public void RainBulletsStopOverAnEnemyAndRainDown()
        {
            var players = Duel("Rain Bullets");
            // The pair is 7 apart, and the shooter is lifted 4 units and aims level to the right,
            // over the target.
            Hover(players, 7f);
            players[0].transform.position += Vector3.up * 4f;
            EngineLoop.Step();
            // Plain damage still arrives, so the bullet came down onto the target.
            Assert.Equal(Plain(players[0]), Damage(players[0], players[1], players[0].transform.position + Vector3.right), 1);
        }

        [Fact]
        public void ShrapnelSplitsEachBulletIntoThreeWeakerFragments()
        {
            var players = Duel("Shrapnel");
            // 24 apart leaves time for the bullet to split before it arrives.
            Hover(players, 24f);
            // The parent bullet's damage is the base for the fragments.
            float damage = Fire(players[0], players[1]).Single().damage;
            List<ProjectileHit> mine = null;
            for (int i = 0; i < 15; i++)
            {
                EngineLoop.Step();
                // Each step collects player 0's live bullets, for up to 15 steps, until more than
                // one is seen.
                mine = Object.FindObjectsOfType<ProjectileHit>().Where(b => b.ownPlayer == players[0]).ToList();
                if (mine.Count > 1) break;
            }
            // One more step before counting; there should be three fragments, each with 0.6 of the
            // parent's damage.
            EngineLoop.Step();
            Assert.Equal(3, mine.Count);
            Assert.All(mine, b => Assert.Equal(damage * 0.6f, b.damage, 1));
        }

        [Fact]
        public void SidearmFiresAPlainHalfDamagePistolWhileReloading()
        {
            var players = Duel("Sidearm");
            Gun gun = players[0].data.weaponHandler.gun;
            players[1].data.maxHealth = players[1].data.health = 100000f;
            // The magazine is emptied and the reload begins.
            for (int i = 0; i < 20 && !gun.isReloading; i++) Fire(players[0], players[1]);
            EngineLoop.Run(0.3f);
            // Health is reset after the emptying shots, so only the pistol is counted.
            players[1].data.health = 100000f;
            // The trigger is held for 1 s during the reload.
            players[0].data.input.shootIsPressed = true;
            EngineLoop.Run(1f);
            players[0].data.input.shootIsPressed = false;
            EngineLoop.Run(0.3f);
            Assert.True(gun.isReloading);
            // The gun is still reloading, and the loss equals three pistol shots at half plain:
            // 1.5 times plain.
            Assert.Equal(Plain(players[0]) * 0.5f * 3f, 100000f - players[1].data.health, 1);
        }

        [Fact]
        public void ABotHoldsTheTriggerWhileReloadingSoSidearmsPistolFiresInPlay()
        {
            var players = Host.Fresh(sandbox: true);
            Host.Give(players[0], "Sidearm");
            // Only player 1's bot is removed; player 0's bot keeps playing and fires.
            Object.DestroyImmediate(players[1].GetComponent<PlayerAIBot>());
            Gun gun = players[0].data.weaponHandler.gun;
            int pistol = 0;
            // Up to 500 steps, ending at the first pistol bullet.
            for (int i = 0; i < 500 && pistol == 0; i++)
            {
                // Reloading is read before the step, so new bullets count only for steps that
                // began mid-reload.
                bool reloading = gun.isReloading;
                // Bullets present before the step; new ones owned by player 0 are counted after
                // it.
                var before = new HashSet<ProjectileHit>(Object.FindObjectsOfType<ProjectileHit>());
                EngineLoop.Step();
                if (reloading) pistol += Object.FindObjectsOfType<ProjectileHit>().Count(b => !before.Contains(b) && b.ownPlayer == players[0]);
            }
            Assert.True(pistol > 0);
        }

        [Fact]
        public void TheLittleSistersShotFiresASecondRoundAfterTheFirst()
        {
            var players = Duel("The Little Sister");
            int loaded = Host.Ammo(players[0]).currentAmmo;
            // One pull plus 0.3 s uses two rounds.
            Fire(players[0], players[1]);
            EngineLoop.Run(0.3f);
            Assert.Equal(loaded - 2, Host.Ammo(players[0]).currentAmmo);
        }

        /// <summary>Player 0 merges Punchy Bullets, Punching Glove and Heavyweight into Boxer; the pair hovers that far apart.</summary>
        private static List<Player> BoxerDuel(float apart)
        {
            var players = Duel("Punchy Bullets", "Punching Glove", "Heavyweight");
            // 1.5 s for the three cards to merge into Boxer before the pair is hovered.
            EngineLoop.Run(1.5f);
            Hover(players, apart);
            Assert.Equal(new[] { "Boxer" }, players[0].data.currentCards.Select(c => c.cardName));
            return players;
        }

        [Fact]
        public void BoxerComesFromItsComboAndThrowsGlovesWithoutUsingAmmo()
        {
            var players = BoxerDuel(4f);
            GunAmmo ammo = players[0].data.weaponHandler.gun.GetComponentInChildren<GunAmmo>();
            int loaded = ammo.currentAmmo;
            // The fired bullet is a BoxerGlove and it damages the target, yet the ammo count stays
            // the same.
            Assert.NotNull(Fire(players[0], players[1]).Single().GetComponent<BoxerGlove>());
            Assert.True(Damage(players[0], players[1]) > 0f);
            Assert.Equal(loaded, ammo.currentAmmo);
        }

        [Fact]
        public void BoxerStunsAnEnemyKnockedIntoAWall()
        {
            var players = BoxerDuel(4f);
            Damage(players[0], players[1]);
            // A hit in the open, then 0.6 s later: no stun.
            EngineLoop.Run(0.6f);
            Assert.False(players[1].data.isStunned);
            // Both are moved near the right edge, at HalfWidth − 6 and HalfWidth − 2, so the punch
            // drives the target into the wall.
            players[0].transform.position = new Vector3(GameSetup.HalfWidth - 6f, -9f, 0f);
            players[1].transform.position = new Vector3(GameSetup.HalfWidth - 2f, -9f, 0f);
            Damage(players[0], players[1]);
            // Up to 30 steps for the stun; a "BAM!" TextMesh must exist, and the stun is over
            // after 1.6 s.
            for (int i = 0; i < 30 && !players[1].data.isStunned; i++) EngineLoop.Step();
            Assert.True(players[1].data.isStunned);
            Assert.Contains(Object.FindObjectsOfType<TextMesh>(), t => t.text == "BAM!");
            EngineLoop.Run(1.6f);
            Assert.False(players[1].data.isStunned);
        }

        [Theory]
        [InlineData(3f, true)]
        [InlineData(12f, false)]
        public void NinjaSlashesWithinReachWithoutAmmo(float apart, bool cuts)
        {
            var players = Duel("Ninja");
            Hover(players, apart);
            GunAmmo ammo = players[0].data.weaponHandler.gun.GetComponentInChildren<GunAmmo>();
            int loaded = ammo.currentAmmo;
            players[1].data.maxHealth = players[1].data.health = 100000f;
            players[0].data.input.aimDirection = Vector3.right;
            // The swing is made with Host.Shoot and the aim set to the right.
            Host.Shoot(players[0]);
            EngineLoop.Run(0.5f);
            // The target is cut at 3 apart but not at 12, and ammo is unchanged either way.
            Assert.Equal(cuts, players[1].data.health < 100000f);
            Assert.Equal(loaded, ammo.currentAmmo);
        }

        [Fact]
        public void FlamethrowerBurnsWhatTheHeldFlameReaches()
        {
            var players = Duel("Flamethrower");
            players[1].data.maxHealth = players[1].data.health = 100000f;
            players[0].data.input.aimDirection = Vector3.right;
            // The trigger is held for 1 s, then released; the health read on release is the
            // baseline.
            players[0].data.input.shootIsPressed = true;
            EngineLoop.Run(1f);
            players[0].data.input.shootIsPressed = false;
            float after = players[1].data.health;
            Assert.True(after < 100000f);
            // A BurnEffect stays on the target and keeps taking health during the next second.
            Assert.NotNull(players[1].GetComponent<BurnEffect>());
            EngineLoop.Run(1f);
            Assert.True(players[1].data.health < after);
        }

        [Fact]
        public void PrecisionShooterBanksIdleTimeIntoABiggerShot()
        {
            var players = Versus("Precision Shooter");
            // 5 s less one 0.02 s step, so the shot leaves at the 5.0 s the log line records.
            EngineLoop.Run(5f - 0.02f);
            float plain = Plain(players[0]);
            players[1].data.maxHealth = players[1].data.health = 100000f;
            ProjectileHit bullet = Fire(players[0], players[1]).Single();
            // The banked shot is scaled to 1.25 and deals twice plain, checked to whole units.
            Assert.Equal(1.25f, bullet.transform.localScale.x, 2);
            Assert.Equal(plain * 2f, bullet.damage, 0);
            Assert.Contains("Precision Shooter: player 0 fires after 5.0s", string.Join("\n", Host.Log));
            // 0.5 s on, the next measured shot is again twice plain; 1.5 s after that it falls to
            // 1.1–1.4 times plain.
            EngineLoop.Run(0.5f);
            Assert.Equal(plain * 2f, Damage(players[0], players[1]), 0);
            EngineLoop.Run(1.5f);
            Assert.InRange(Damage(players[0], players[1]) / plain, 1.1f, 1.4f);
        }

        [Theory]
        [InlineData("Rock", 3, typeof(RockBullet))]
        [InlineData("Block this!", 4, typeof(BoulderBullet))]
        [InlineData("Keg Launcher", 4, typeof(KegBullet))]
        public void EveryNthBulletCountsOnWhileACopyRemains(string card, int nth, System.Type marker)
        {
            // Two copies are given, and the one at index 0 is removed.
            var players = Duel(card, card);
            ModdingUtils.Utils.Cards.instance.RemoveCardsFromPlayer(players[0], new[] { 0 });
            EngineLoop.Run(0.1f); // the removal's reset lands a few frames later; the kept copy's count starts over
            Hover(players, 8f);
            // Over nth × 2 shots exactly two bullets carry the marker, e.g. the third and sixth of
            // six for Rock.
            var marked = Enumerable.Range(1, nth * 2).Where(_ => Fire(players[0], players[1]).Single().GetComponent(marker) != null).ToList();
            Assert.Equal(2, marked.Count);
            // With the last copy gone, none of the next nth shots is marked.
            ModdingUtils.Utils.Cards.instance.RemoveCardsFromPlayer(players[0], new[] { 0 });
            Hover(players, 8f);
            Assert.DoesNotContain(Enumerable.Range(0, nth), _ => Fire(players[0], players[1]).Single().GetComponent(marker) != null);
        }

        [Fact]
        public void FireTimeRollsComeOutTheSameOnEveryPeer()
        {
            var players = Duel("Disco Rounds", "Russian Roulette", "Russian Roulette");
            for (int i = 0; i < 8; i++)
            {
                ProjectileHit bullet = Fire(players[0], players[1]).Single();
                // Each bullet gets a network copy, made through PhotonNetwork.Instantiate at the
                // same position and rotation.
                GameObject copy = Photon.Pun.PhotonNetwork.Instantiate(ProjectileHit.BulletName, bullet.transform.position, bullet.transform.rotation);
                // RPCA_Init gets the shooter's ID, 1, 1f and the original's BulletSeed.Seed, so
                // the copy's rolls replay from the same seed.
                copy.GetComponent<ProjectileInit>().RPCA_Init(players[0].playerID, 1, 1f, bullet.GetComponent<BulletSeed>().Seed);
                // The copy's force, colour and scale must match the original's.
                Assert.Equal(bullet.move.localForce, copy.GetComponent<MoveTransform>().localForce);
                Assert.Equal(bullet.GetComponent<SpawnedAttack>().color, copy.GetComponent<SpawnedAttack>().color);
                Assert.Equal(bullet.transform.localScale, copy.transform.localScale);
                // The copy is destroyed before the next round of the loop.
                Object.Destroy(copy);
            }
        }

        [Fact]
        public void NinjaDashSlashesThroughAnEnemyOnBlock()
        {
            var players = Duel("Ninja");
            players[1].data.maxHealth = players[1].data.health = 100000f;
            players[0].data.input.aimDirection = Vector3.right;
            // Blocking with aim to the right starts the dash.
            players[0].data.input.shieldWasPressed = true;
            EngineLoop.Run(0.3f);
            // The target hovers at x = 4, so x beyond 4.5 means player 0 went through it; the
            // slash deals plain damage.
            Assert.True(players[0].transform.position.x > 4.5f, players[0].transform.position.ToString());
            Assert.Equal(Plain(players[0]), 100000f - players[1].data.health, 1);
        }

        [Fact]
        public void KegExplosionHurtsItsShooterToo()
        {
            var players = Duel("Keg Launcher");
            // At 3 apart the keg's explosion reaches the shooter.
            Hover(players, 3f);
            // Three plain shots, then the shooter's pool is raised so the fourth, exploding shot
            // shows its self-damage.
            for (int i = 0; i < 3; i++) Damage(players[0], players[1]);
            players[0].data.maxHealth = players[0].data.health = 100000f;
            Damage(players[0], players[1]);
            EngineLoop.Run(0.3f);
            Assert.True(players[0].data.health < 100000f);
        }

        [Fact]
        public void FlamethrowerBurnsThroughABlock()
        {
            var players = Duel("Flamethrower");
            players[1].data.maxHealth = players[1].data.health = 100000f;
            // The target blocks while the flame is held for 0.24 s; it is still blocking and still
            // loses health.
            players[1].data.input.shieldWasPressed = true;
            players[0].data.input.aimDirection = Vector3.right;
            players[0].data.input.shootIsPressed = true;
            EngineLoop.Run(0.24f);
            Assert.True(players[1].data.block.IsBlocking());
            Assert.True(players[1].data.health < 100000f);
        }

        [Fact]
        public void SidearmHitsLeaveTheOwnersCardEffectsOut()
        {
            var players = Duel("Sidearm", "Point Blank");
            Hover(players, 4f);
            Gun gun = players[0].data.weaponHandler.gun;
            // At 4 apart, Point Blank gives the main gun 1.6 times plain.
            Assert.Equal(Plain(players[0]) * 1.6f, Damage(players[0], players[1]), 1);
            // An on-hit card as well; the magazine is emptied away from player 1, so no wound is open.
            Host.Give(players[0], "Deep Wounds");
            for (int i = 0; i < 20 && !gun.isReloading; i++) Fire(players[0], players[1], players[0].transform.position + Vector3.left);
            EngineLoop.Run(0.3f);
            players[1].data.health = 100000f;
            players[0].data.input.aimDirection = Vector3.right;
            // One pistol shot during the reload, aimed right.
            Host.Shoot(players[0]);
            EngineLoop.Run(0.3f);
            // It deals exactly half plain, without the 1.6 factor, and leaves no BleedEffect.
            Assert.Equal(Plain(players[0]) * 0.5f, 100000f - players[1].data.health, 1);
            Assert.Null(players[1].GetComponent<BleedEffect>());
        }

        [Fact]
        public void TacticalReloadRefillsItsFastReloadsEachPoint()
        {
            var players = Versus("Tactical Reload");
            // Three reloads use up the fast ones, and the fourth takes 2 s.
            for (int i = 0; i < 3; i++) ReloadSeconds(players[0], players[1]);
            Assert.Equal(2f, ReloadSeconds(players[0], players[1]), 0.05f);
            // After Host.NextFight the pair is hovered again, and the reload is fast once more.
            Host.NextFight(players);
            Hover(players, 8f);
            Assert.Equal(0.8f, ReloadSeconds(players[0], players[1]), 0.05f);
        }

        [Fact]
        public void OneMoreStartsEachPointBoostedAgainAfterAMiss()
        {
            var players = Versus("One More...");
            float plain = Plain(players[0]);
            // A miss at the start of the point; the next hit deals 0.9 times plain.
            Assert.Equal(0f, Damage(players[0], players[1], new Vector3(-4f, 10f, 0f)));
            EngineLoop.Run(0.5f);
            Assert.Equal(plain * 0.9f, Damage(players[0], players[1]), 1);
            // After the next fight the boost is back to twice plain.
            Host.NextFight(players);
            Hover(players, 8f);
            Assert.Equal(plain * 2f, Damage(players[0], players[1]), 1);
        }
    }
}
