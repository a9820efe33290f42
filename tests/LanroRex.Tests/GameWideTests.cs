using System.Collections.Generic;
using System.Linq;
using LanroRex.Effects;
using UnboundLib.GameModes;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LanroRex.Tests
{
    /// <summary>Round bonuses, the gold shield, health-bar ticks, damage inside a bullet hit, full reset and the camera guard.</summary>
    public class GameWideTests
    {

        /// <summary>
        /// Rounds to four decimals so stats compare equal after a bonus is applied and undone
        /// despite float drift; 0.3f widened to double is 0.30000001…, which becomes 0.3.
        /// </summary>
        private static double R(float f) => System.Math.Round(f, 4);

        [Fact]
        public void ARoundBonusIsUndoneExactlyOnceAtRoundEndAlsoAfterTheGamesStatReset()
        {
            var players = Host.Fresh();
            Gun gun = players[0].data.weaponHandler.gun;
            GunAmmo ammo = gun.GetComponentInChildren<GunAmmo>();
            Host.Give(players[0], "Coin Flip");
            Object.DestroyImmediate(players[1].GetComponent<PlayerAIBot>()); // player 0 wins every point and lives at round end
            // Gives each player a queue of five "Big Mag" entries keyed by playerID, so whatever
            // draws from GameSetup.Wanted gets a fixed answer every time.
            foreach (Player p in players) GameSetup.Wanted[p.playerID] = new Queue<string>(Enumerable.Repeat("Big Mag", 5));
            (double damage, double attackSpeed, double reload) Stats() => (R(gun.damage), R(gun.attackSpeed), R(ammo.reloadTimeMultiplier));
            var atRoundEnd = new List<(double, double, double)>();
            var flipped = new List<(double, double, double)>();
            // Takes a snapshot at each round end; the loop below stops once two snapshots exist.
            System.Action ended = () => atRoundEnd.Add(Stats());
            GameSetup.RoundEnded += ended;
            try
            {
                var plain = Stats();
                GameSetup.StartGame();
                // The 20000-step cap only bounds a hung game; normally the loop ends after the
                // second round end.
                for (int i = 0; i < 20000 && atRoundEnd.Count < 2; i++)
                {
                    EngineLoop.Step();
                    // Records only the first departure from the plain stats in each round. A new
                    // entry is allowed only while flipped and atRoundEnd have equal counts, so
                    // round two's flip waits until round one has ended. On the second flip the
                    // stats are wiped mid-round, which tests that undoing the bonus after
                    // ResetStats does not overshoot.
                    if (flipped.Count == atRoundEnd.Count && !Stats().Equals(plain))
                    {
                        flipped.Add(Stats());
                        if (flipped.Count == 2) players[0].data.stats.ResetStats(); // the game wipes the stats mid-round
                    }
                }
                Assert.Equal(2, Host.Log.Count(l => l.Contains("Coin Flip: player 0 got")));
                Assert.Equal(2, flipped.Count);
                // Both snapshots must equal plain: the bonus is removed exactly once per round and
                // is neither left over nor undone twice after the reset.
                Assert.Equal(new[] { plain, plain }, atRoundEnd);
            }
            finally { GameSetup.RoundEnded -= ended; }
        }

        [Fact]
        public void TheGoldShieldTakesHitsBeforeHealthAndShattersWhenBroken()
        {
            var players = Host.Fresh();
            Player p = players[1];
            Host.Give(p, "Exoskeleton");
            p.data.isPlaying = true; // a fight is on
            Host.NewPoint();
            EngineLoop.Step();
            ShieldMono shield = p.GetComponent<ShieldMono>();
            // The Exoskeleton shield is 1.5 times max health; with 100 max health that is 150.
            Assert.Equal(1.5f * p.data.maxHealth, shield.Amount, 1);
            HealthBar bar = p.GetComponentInChildren<HealthBar>();
            EngineLoop.Step();
            // With health 100 and shield 150 the bar spans 250, so the health part fills 100/250 =
            // 0.4.
            Assert.Equal(100f / 250f, bar.hp.fillAmount, 3); // the bar shrinks to fit health and shield
            Assert.Contains(bar.transform.GetComponentsInChildren<Image>(), i => i.gameObject.name == "Shield bar fill" && i.enabled && i.fillAmount > 0.99f);
            float health = p.data.health;
            p.data.healthHandler.CallTakeDamage(Vector2.down * 100f, p.transform.position);
            Assert.Equal(health, p.data.health);
            // 100 damage against a 150 shield leaves 50, and health is untouched.
            Assert.Equal(50f, shield.Amount, 1);
            EngineLoop.Step();
            p.data.healthHandler.CallTakeDamage(Vector2.down * 80f, p.transform.position);
            // 80 damage against the remaining 50 shield spills 30 into health and empties the
            // shield.
            Assert.Equal(health - 30f, p.data.health, 1);
            Assert.Equal(0f, shield.Amount);
            EngineLoop.Step();
            // The step after the break is needed for the shard sprites to appear.
            Assert.Contains(Object.FindObjectsOfType<SpriteRenderer>(), r => r.gameObject.name == "Shield shard");
        }

        [Fact]
        public void ATimedShieldBlinksInItsLastSecondAndAPointStartClearsShields()
        {
            var players = Host.Fresh();
            Player p = players[0];
            p.data.isPlaying = true;
            ShieldMono shield = ShieldMono.Of(p);
            // Adds a 40-point shield that lasts 2 seconds.
            shield.AddTimed(40f, 2f);
            SpriteRenderer orb = Object.FindObjectsOfType<SpriteRenderer>().First(r => r.gameObject.name == "Shield shell");
            float steady = 1f, last = 1f;
            // t advances by 0.02 per step. The lowest alpha seen between 0.3 and 0.9 is the steady
            // level, and the lowest after 1.1 is taken from the final second, which must dip below
            // 60% of steady.
            for (float t = 0f; t < 1.9f; t += 0.02f)
            {
                EngineLoop.Step();
                if (t > 0.3f && t < 0.9f) steady = Mathf.Min(steady, orb.color.a);
                if (t > 1.1f) last = Mathf.Min(last, orb.color.a);
            }
            Assert.True(last < 0.6f * steady, $"no blink: {last} vs {steady}");
            // The extra 0.2 s carries the shield past its 2 s lifetime, so it expires and the orb
            // is hidden.
            EngineLoop.Run(0.2f);
            Assert.Equal(0f, shield.Amount);
            Assert.False(orb.enabled);

            shield.AddTimed(40f, 10f);
            // Starting a point clears even a timed shield with most of its 10 s still left.
            Host.NewPoint();
            Assert.Equal(0f, shield.Amount);
        }

        [Fact]
        public void HealthBarsGetATickEvery100HpAndTheSettingsHideThemOrScaleTheBar()
        {
            var players = Host.Fresh();
            Host.Give(players[0], "Meat Bag");
            EngineLoop.Run(0.1f);
            HealthBar bar = players[0].GetComponentInChildren<HealthBar>();
            List<Image> Ticks() => bar.transform.parent.GetComponentsInChildren<Image>(true).Where(i => i.gameObject.name == "Tick" && i.enabled).ToList();
            float max = players[0].data.maxHealth;
            List<Image> ticks = Ticks();
            // One tick per full 100 HP below max. For example, max 250 gives ceil(2.5) − 1 = 2
            // ticks. The first sits at 100/max across the bar and at half height.
            Assert.Equal(Mathf.CeilToInt(max / 100f) - 1, ticks.Count);
            Assert.Equal(100f / max, ticks[0].rectTransform.anchorMin.x, 3);
            Assert.Equal(0.5f, ticks[0].rectTransform.anchorMin.y);
            Assert.Equal(Vector3.one, bar.transform.localScale);
            Host.Give(players[0], "Meat Bag");
            Host.Give(players[0], "Meat Bag");
            EngineLoop.Step();
            ticks = Ticks(); // above 5000 HP only every 1000, full height
            // Ticks anchored at y 0 run the full bar height.
            Assert.Equal(Mathf.CeilToInt(players[0].data.maxHealth / 1000f) - 1, ticks.Count);
            Assert.All(ticks, t => Assert.Equal(0f, t.rectTransform.anchorMin.y));
            // These settings are static and affect every bar, so the finally block restores them
            // for later tests.
            HealthTicks.Enabled = false;
            HealthTicks.BarScale = 2f;
            try
            {
                EngineLoop.Step();
                Assert.False(ticks[0].gameObject.activeInHierarchy);
                HealthBar other = players[1].GetComponentInChildren<HealthBar>();
                // The other bar must still reach scale 2 after its HealthTicks component is
                // destroyed.
                Object.DestroyImmediate(other.GetComponent<HealthTicks>());
                EngineLoop.Run(0.1f);
                Assert.Equal(2f, other.transform.localScale.x, 3);
            }
            finally
            {
                HealthTicks.Enabled = true;
                HealthTicks.BarScale = 1f;
            }
        }

        [Fact]
        public void DamageInsideABulletHitGoesThroughDavidTheVestAndThenThorns()
        {
            var players = Host.Fresh();
            Player shooter = players[0], victim = players[1];
            Host.Give(victim, "Bulletproof Vest");
            Host.Give(victim, "Thorns");
            Host.Give(shooter, "David");
            Host.NewPoint();
            shooter.transform.position = victim.transform.position + Vector3.left * 4f;
            EngineLoop.Step();
            float victimHealth = victim.data.health, shooterHealth = shooter.data.health;
            shooter.data.aimDirection = Vector3.right;
            shooter.data.weaponHandler.gun.Attack(1f, true);
            // The expected damage is the bullet's own damage plus 15% of the victim's max health.
            // It is read before the bullet lands, while exactly one ProjectileHit exists.
            float dealt = Object.FindObjectsOfType<ProjectileHit>().Single().damage + 0.15f * victim.data.maxHealth;
            EngineLoop.Run(0.3f);
            // The vest halves the damage inside a bullet hit.
            Assert.Equal(dealt * 0.5f, victimHealth - victim.data.health, 1);
            // Thorns sends 30% of what the victim actually took back to the shooter.
            Assert.Equal(dealt * 0.5f * 0.3f, shooterHealth - shooter.data.health, 1);
            Assert.Contains(Host.Log, l => l.Contains("Thorns: player 1 sends"));
            // Outside a bullet hit the vest does nothing.
            victimHealth = victim.data.health;
            victim.data.healthHandler.CallTakeDamage(Vector2.down * 20f, victim.transform.position);
            // A direct CallTakeDamage outside a bullet hit lands at its full 20.
            Assert.Equal(20f, victimHealth - victim.data.health, 2);
        }

        [Fact]
        public void AFullResetRemovesThePluginsComponentsFromThePlayer()
        {
            var players = Host.Fresh();
            Host.Give(players[0], "Ninja");
            Host.Give(players[0], "Exoskeleton");
            EngineLoop.Step();
            // Marks a component as the plug-in's by the assembly that defines its type.
            bool Ours(MonoBehaviour m) => m.GetType().Assembly == typeof(LanroRex).Assembly;
            Assert.Contains(players[0].GetComponentsInChildren<MonoBehaviour>(true), Ours);
            players[0].FullReset();
            // The search includes inactive children, so nothing of the plug-in may remain even on
            // disabled objects.
            Assert.DoesNotContain(players[0].GetComponentsInChildren<MonoBehaviour>(true), Ours);
            Assert.Contains(Host.Log, l => l.Contains("LanroRex effects from player 0"));
            Assert.Equal(0, EngineLoop.ErrorCount);
        }

        [Fact]
        public void TheCameraFollowsNoOneRatherThanThrowWhenItsPlayerIsGone()
        {
            var players = Host.Fresh();
            var own = Camera.main.GetComponent<FollowPlayer>();
            // A second follower targets the other player, which is the one removed first below.
            var other = new GameObject("Follow other").AddComponent<FollowPlayer>();
            other.target = FollowPlayer.Target.OtherPlayer;
            own.ownPlayer = other.ownPlayer = players[0];
            EngineLoop.Step();
            // After one step it sits exactly on player 1.
            Assert.Equal(players[1].transform.position, other.transform.position);
            // Player 1 is removed and then player 0, with time run after each removal; both
            // followers lose their target, and the test passes only if no errors are logged.
            PlayerManager.instance.RemovePlayer(players[1]);
            EngineLoop.Run(0.1f);
            PlayerManager.instance.RemovePlayer(players[0]);
            EngineLoop.Run(0.1f);
            Assert.Equal(0, EngineLoop.ErrorCount);
        }
    }
}
