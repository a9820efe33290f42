using System.Collections.Generic;
using System.Linq;
using LanroRex.Cards;
using UnityEngine;
using Xunit;

namespace LanroRex.Tests
{
    /// <summary>Issue 12: the fire-time cards, fired through the game's gun (input → Gun.Attack → BulletInit → the plug-in).</summary>
    public class FireTimeCardTests
    {
        /// <summary>A sandbox with two players hovering 8 u apart, their bots off; player 0 holds the cards.</summary>
        private static List<Player> Duel(params string[] cards)
        {
            var players = Host.Fresh(sandbox: true);
            foreach (Player p in players) p.GetComponent<PlayerAIBot>().enabled = false;
            foreach (string card in cards) Host.Give(players[0], card);
            Hover(players, 8f);
            return players;
        }

        /// <summary>Both players hover (no gravity) at the given distance apart, mid-air.</summary>
        private static void Hover(List<Player> players, float apart)
        {
            foreach (Player p in players) p.GetComponent<Gravity>().gravityForce = 0f;
            players[0].transform.position = new Vector3(-apart / 2f, -9f, 0f);
            players[1].transform.position = new Vector3(apart / 2f, -9f, 0f);
            EngineLoop.Step();
        }

        /// <summary>One pull of the trigger toward the target; the bullets it fired.</summary>
        private static List<ProjectileHit> Fire(Player shooter, Player target)
        {
            Gun gun = shooter.data.weaponHandler.gun;
            for (int i = 0; i < 500 && (gun.isReloading || gun.sinceAttack < gun.usedCooldown); i++) EngineLoop.Step();
            var before = new HashSet<ProjectileHit>(Object.FindObjectsOfType<ProjectileHit>());
            shooter.data.input.aimDirection = (target.transform.position - shooter.transform.position).normalized;
            shooter.data.input.shootIsPressed = true;
            EngineLoop.Step();
            shooter.data.input.shootIsPressed = false;
            return Object.FindObjectsOfType<ProjectileHit>().Where(b => !before.Contains(b) && b.ownPlayer == shooter).ToList();
        }

        /// <summary>Health the target lost from one shot (a big health pool, so it lives).</summary>
        private static float Damage(Player shooter, Player target)
        {
            target.data.maxHealth = target.data.health = 100000f;
            List<ProjectileHit> shot = Fire(shooter, target);
            Assert.NotEmpty(shot);
            for (int i = 0; i < 50 && shot.Any(b => b != null); i++) EngineLoop.Step();
            return 100000f - target.data.health;
        }

        private static readonly System.Text.StringBuilder Lines = new System.Text.StringBuilder();

        /// <summary>The plug-in's log from now on.</summary>
        private static System.Text.StringBuilder Log()
        {
            if (Lines.Length == 0) BepInEx.Logging.ManualLogSource.LineWritten += line => Lines.AppendLine(line);
            Lines.Clear().AppendLine();
            return Lines;
        }

        /// <summary>Fires until the magazine loaded before the picks is empty, then waits out the reload.</summary>
        private static void Drain(Player shooter, Player target)
        {
            Gun gun = shooter.data.weaponHandler.gun;
            for (int i = 0; i < 20 && !gun.isReloading; i++) Fire(shooter, target);
            for (int i = 0; i < 500 && gun.isReloading; i++) EngineLoop.Step();
            EngineLoop.Run(0.5f);
        }

        /// <summary>The damage one shot would do without card effects at fire time.</summary>
        private static float Plain(Player shooter)
        {
            Gun gun = shooter.data.weaponHandler.gun;
            return Gun.BaseDamage * gun.damage * gun.bulletDamageMultiplier;
        }

        [Fact]
        public void AdrenalineHitsHarderTheMoreHealthIsMissing()
        {
            var players = Duel("Adrenaline");
            Assert.Equal(Plain(players[0]), Damage(players[0], players[1]), 1);
            players[0].data.health = players[0].data.maxHealth * 0.5f;
            Assert.Equal(Plain(players[0]) * 1.5f, Damage(players[0], players[1]), 1);
        }

        [Fact]
        public void MightySmallTurnsLostSizeIntoDamage()
        {
            var players = Duel("Mighty Small");
            Assert.Equal(Plain(players[0]) * 1.45f, Damage(players[0], players[1]), 1);
        }

        [Fact]
        public void MomentumAddsBonusSpeedToDamageOnlyWhileMoving()
        {
            var players = Duel("Momentum");
            Assert.Equal(Plain(players[0]), Damage(players[0], players[1]), 1);
            players[0].transform.position = new Vector3(-8f, -13f, 0f);
            players[0].data.input.direction = Vector3.right;
            EngineLoop.Run(0.3f);
            Assert.Equal(Plain(players[0]) * 1.2f, Damage(players[0], players[1]), 1);
        }

        [Fact]
        public void OneIsEnoughHoldsOneRoundThatHitsHarderAndReloadsSlower()
        {
            var players = Duel();
            GunAmmo ammo = players[0].data.weaponHandler.gun.GetComponentInChildren<GunAmmo>();
            float reload = ammo.ReloadTime();
            Host.Give(players[0], "One is Enough");
            Assert.Equal(reload * 1.3f, ammo.ReloadTime(), 2);
            Drain(players[0], players[1]);
            Assert.Equal(1, ammo.currentAmmo);
            Assert.Equal(Plain(players[0]) * 1.6f, Damage(players[0], players[1]), 1);
            Assert.True(players[0].data.weaponHandler.gun.isReloading);
        }

        [Fact]
        public void TailwindSpeedsBulletsByHalfTheMoveSpeedBonus()
        {
            var players = Duel("Tailwind");
            Gun gun = players[0].data.weaponHandler.gun;
            ProjectileHit bullet = Fire(players[0], players[1]).Single();
            Assert.Equal(Gun.BaseSpeed * gun.projectileSpeed * 1.05f, bullet.move.localForce.magnitude, 1);
        }

        [Theory]
        [InlineData(1, 1.5f)]
        [InlineData(2, 2.25f)]
        public void HeavyRoundsGrowsBulletsWithoutAddingDamage(int copies, float size)
        {
            var players = Duel(Enumerable.Repeat("Heavy Rounds", copies).ToArray());
            Assert.Equal(Plain(players[0]), Damage(players[0], players[1]), 1);
            Assert.Equal(size, Fire(players[0], players[1]).Single().transform.localScale.x, 2);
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
                speeds.Add(bullet.move.localForce.magnitude / (Gun.BaseSpeed * gun.projectileSpeed));
                colours.Add(bullet.GetComponent<SpawnedAttack>().color);
            }
            Assert.All(speeds, v => Assert.InRange(v, 0.6f, 3f));
            Assert.True(speeds.Distinct().Count() >= 5 && colours.Count >= 5);
        }

        [Fact]
        public void RussianRouletteSometimesFiresABigRedFourfoldBullet()
        {
            var players = Duel("Russian Roulette");
            float plain = Plain(players[0]);
            var dealt = Enumerable.Range(0, 24).Select(_ => Damage(players[0], players[1]) / plain).ToList();
            Assert.All(dealt, d => Assert.True(Mathf.Abs(d - 1f) < 0.01f || Mathf.Abs(d - 4f) < 0.01f, d.ToString()));
            Assert.InRange(dealt.Count(d => d > 2f), 1, 10);
        }

        [Fact]
        public void JackpotComesFromItsComboAndSpinsEachBullet()
        {
            var players = Duel("Coin Flip", "Gambler's Mag", "Russian Roulette");
            EngineLoop.Run(1.5f);
            Hover(players, 8f);
            Assert.Equal(new[] { "Jackpot" }, players[0].data.currentCards.Select(c => c.cardName));
            float plain = Plain(players[0]);
            var dealt = Enumerable.Range(0, 24).Select(_ => Damage(players[0], players[1]) / plain).ToList();
            Assert.All(dealt, d => Assert.True(new[] { 1f, 3f, 6f, 20f }.Any(m => Mathf.Abs(d - m) < 0.01f), d.ToString()));
            Assert.Contains(dealt, d => d > 2f);
        }

        [Fact]
        public void BlockThisMakesEveryFourthBulletAnUnblockableDoubleBoulder()
        {
            var players = Duel("Block this!");
            float plain = Plain(players[0]);
            for (int i = 0; i < 3; i++) Assert.Equal(plain, Damage(players[0], players[1]), 1);
            players[1].data.input.shieldWasPressed = true;
            Assert.Equal(plain * 2f, Damage(players[0], players[1]), 1);
        }

        [Fact]
        public void RockKnocksOutWithEveryThirdBullet()
        {
            var players = Duel("Rock");
            for (int i = 0; i < 2; i++)
            {
                Damage(players[0], players[1]);
                Assert.False(players[1].data.isStunned);
            }
            Assert.NotNull(Fire(players[0], players[1]).Single().GetComponent<RockBullet>());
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
            for (int i = 0; i < 3; i++) Assert.Equal(plain, Damage(players[0], players[1]), 1);
            Assert.Equal(ammo.maxAmmo, ammo.currentAmmo);
            Assert.True(Damage(players[0], players[1]) > plain * 1.5f);
        }

        [Fact]
        public void SilverBulletDoublesTheLastRoundOfTheMagazine()
        {
            var players = Duel("Silver Bullet");
            float plain = Plain(players[0]);
            Assert.Equal(plain, Damage(players[0], players[1]), 1);
            Assert.Equal(plain, Damage(players[0], players[1]), 1);
            Assert.Equal(plain * 2f, Damage(players[0], players[1]), 1);
        }

        [Fact]
        public void StreetSmartThrowsTheEmptyMagazineAtTheTarget()
        {
            var players = Duel("Street Smart");
            var log = Log();
            for (int i = 0; i < 3; i++) Damage(players[0], players[1]);
            float before = players[1].data.health;
            players[0].data.input.aimDirection = new Vector3(1f, 0.1f, 0f).normalized;
            EngineLoop.Run(1.5f);
            Assert.True(players[1].data.health < before);
            Assert.Contains("Street Smart: player 0's magazine hit player 1", log.ToString());
        }

        [Fact]
        public void RailgunNeverReloads()
        {
            var players = Duel("Railgun");
            GunAmmo ammo = players[0].data.weaponHandler.gun.GetComponentInChildren<GunAmmo>();
            for (int i = 0; i < 5; i++) Fire(players[0], players[1]);
            Assert.Equal(ammo.maxAmmo, ammo.currentAmmo);
            Assert.False(players[0].data.weaponHandler.gun.isReloading);
        }

        [Fact]
        public void RevolverCapsTheMagazineAtSix()
        {
            var players = Duel("Revolver", "Big Mag");
            GunAmmo ammo = players[0].data.weaponHandler.gun.GetComponentInChildren<GunAmmo>();
            Drain(players[0], players[1]);
            Assert.Equal(6, ammo.currentAmmo);
            for (int i = 0; i < 5; i++) Fire(players[0], players[1]);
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
            for (int i = 0; i < pulls; i++) Fire(players[0], players[1]);
            EngineLoop.Run(0.3f);
            Assert.InRange(gun.soundGun.shotsPlayed - pulls, 2, 12);
        }
    }
}
