/*
 * Tests for cards that act when their holder blocks and for cards that act on bullets coming at
 * their holder. Each test starts with Duel, which gives player 0 its cards and places the other
 * players to its right at the given gaps. Player 0 aims right and the others aim left, and the log
 * is cleared last. Tests then set input flags such as shieldWasPressed, advance time with
 * EngineLoop.Run or Step, and check health, positions, components, stats and log lines. Ranges
 * named in test titles are checked by putting one opponent inside the range and one outside.
 */
using System.Collections.Generic;
using System.Linq;
using LanroRex.Cards;
using LanroRex.Effects;
using UnityEngine;
using Xunit;

namespace LanroRex.Tests
{
    /// <summary>
    /// The cards that act when their holder blocks, and the cards that act on bullets that
    /// would hit their holder. Bots stand still (their brains off) and the tests drive their inputs.
    /// </summary>
    public class BlockCardTests
    {
        /// <summary>A sandbox with still bots; player 0 picks the cards (ingredients merge), the others stand at the gaps to its right, all aiming at each other.</summary>
        private static List<Player> Duel(string[] cards, params float[] gaps)
        {
            // There is one player more than there are gaps: player 0, plus one opponent per gap.
            // The brains are switched off next, so only the inputs set by the tests move anyone.
            var players = Host.Fresh(1 + gaps.Length, sandbox: true);
            players.ForEach(p => p.GetComponent<PlayerAIBot>().enabled = false);
            foreach (string card in cards) Host.Give(players[0], card);
            // A hand of several cards gets a full second before positions are set, and a single
            // card a tenth of a second. The combo tests then expect the merged card in
            // currentCards.
            EngineLoop.Run(cards.Length > 1 ? 1f : 0.1f);
            for (int i = 1; i < players.Count; i++)
            {
                // Opponents are placed relative to player 0's current position. A gap of 4 puts
                // the opponent four units to the right, and a negative gap such as -10 puts it ten
                // units to the left.
                players[i].transform.position = players[0].transform.position + Vector3.right * gaps[i - 1];
                players[i].data.input.aimDirection = Vector3.left;
            }
            players[0].data.input.aimDirection = Vector3.right;
            // One step runs with the new positions and aims before the log is cleared, so lines
            // written during setup never satisfy Logged.
            EngineLoop.Step();
            Host.Log.Clear();
            return players;
        }

        /// <summary>
        /// With no gaps given, this single-card overload puts one opponent four units away.
        /// </summary>
        private static List<Player> Duel(string card, params float[] gaps) => Duel(new[] { card }, gaps.Length == 0 ? new[] { 4f } : gaps);

        private static void Block(Player player, float seconds)
        {
            // This only sets the press flag. Whether and when a card reacts is left to the frames
            // run next, for the given number of seconds.
            player.data.input.shieldWasPressed = true;
            EngineLoop.Run(seconds);
        }

        private static void Until(System.Func<bool> done)
        {
            // Steps until the condition holds, capped at 5000 steps so a condition that never
            // comes true cannot loop forever.
            for (int i = 0; i < 5000 && !done(); i++) EngineLoop.Step();
        }

        private static bool Logged(string text) => Host.Log.Any(l => l.Contains(text));

        /// <summary>
        /// Counts every Transform whose object name contains the text, so crates and similar
        /// objects are counted by name rather than by type.
        /// </summary>
        private static int Named(string part) => Object.FindObjectsOfType<Transform>().Count(t => t.gameObject.name.Contains(part));

        [Fact]
        public void AchooSneezeFlingsAndHurtsEnemiesWithinTwentyUnits()
        {
            // Player 1 at 4 units is inside the twenty units in the test name, and player 2 at 24
            // is outside. The error count read before the block must not rise.
            var p = Duel("Achoo!", 4f, 24f);
            int errors = EngineLoop.ErrorCount;
            Block(p[0], 1f);
            Assert.True(p[1].data.health < 100f);
            // Ending more than 10 units right of player 0, up from 4, shows the sneeze flung
            // player 1 away.
            Assert.True(p[1].transform.position.x > p[0].transform.position.x + 10f);
            Assert.Equal(100f, p[2].data.health);
            Assert.True(Logged("Achoo: player 0 sneezes"));
            Assert.Equal(errors, EngineLoop.ErrorCount);
        }

        [Fact]
        public void AchooVictimSlammedIntoAWallIsStunnedAndHurtAgain()
        {
            // With the negative gap, player 1 starts ten units to the left. After half a second it
            // must be stunned, with health rounding to 0 at zero decimal places.
            var p = Duel("Achoo!", -10f);
            Block(p[0], 0.5f);
            Assert.True(p[1].data.isStunned);
            Assert.Equal(0f, p[1].data.health, 0);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ApexPredatorEatsOnlyASmallerEnemy(bool larger)
        {
            var p = Duel("Apex Predator");
            // With larger true, player 1 also gets Apex Predator. Player 1 must die only when it
            // lacks the card, and player 0 must end at full health either way.
            if (larger) Host.Give(p[1], "Apex Predator");
            Block(p[0], 1.5f);
            Assert.True(Logged("player 0 is a pacman"));
            Assert.Equal(!larger, p[1].data.dead);
            Assert.Equal(p[0].data.maxHealth, p[0].data.health);
        }

        [Fact]
        public void ApexPredatorBlocksWithinTheCooldownDoNothing()
        {
            var p = Duel("Apex Predator", 20f);
            // A second press after six seconds must not trigger again, so only one pacman line may
            // appear in the log.
            Block(p[0], 6f);
            Block(p[0], 1f);
            Assert.Single(Host.Log, l => l.Contains("is a pacman"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BatSwarmDrainsAnEnemyAndHealsTheOwnerUnlessTheEnemyBlocks(bool enemyBlocks)
        {
            var p = Duel("Bat Swarm");
            // Health is set to exactly 100 first. Any change from 100 on either player then counts
            // as the drain having happened, and neither may change when player 1 blocks.
            p[0].data.health = 100f;
            if (enemyBlocks) p[1].data.input.shieldWasPressed = true;
            Block(p[0], 1f);
            Assert.Equal(enemyBlocks, p[1].data.health == 100f);
            Assert.Equal(enemyBlocks, p[0].data.health == 100f);
        }

        [Fact]
        public void ChickenSilencesEnemiesWithinTwelveUnitsForThreeSeconds()
        {
            // Player 1 at 4 units is inside twelve units and player 2 at 16 is outside, so only
            // player 1 must carry ChickenEffect.
            var p = Duel("Chicken!", 4f, 16f);
            Block(p[0], 0.5f);
            Assert.NotNull(p[1].GetComponent<ChickenEffect>());
            Assert.Null(p[2].GetComponent<ChickenEffect>());
            // While chickened, player 1's block must not count and its shot must create no
            // ProjectileHit.
            Block(p[1], 0.5f);
            Assert.Equal(0, p[1].data.block.blocksDone);
            Host.Shoot(p[1]);
            Assert.Empty(Object.FindObjectsOfType<ProjectileHit>());
            p[1].data.healthHandler.CallTakeDamage(Vector2.right * 10f, p[1].transform.position, null, p[0]);
            // From a start of 100 health, a hit of 10 must leave 80, twice the damage dealt,
            // checked to one decimal place.
            Assert.Equal(80f, p[1].data.health, 1);
            // This brings the time since player 0's block to 3.5 seconds, past the three seconds
            // in the name, so the effect must be gone.
            EngineLoop.Run(2.5f);
            Assert.Null(p[1].GetComponent<ChickenEffect>());
        }

        [Fact]
        public void ClusterBangFromItsComboBlindsAndSilencesEveryoneNear()
        {
            // Flashbang and Concussion Grenade must merge into a lone Cluster Bang. The blind line
            // must say 3s, no line may say 2s, and player 0 is expected to be silenced as well.
            var p = Duel(new[] { "Flashbang", "Concussion Grenade" }, 4f);
            Assert.Equal(new[] { "Cluster Bang" }, p[0].data.currentCards.Select(c => c.cardName));
            Block(p[0], 1f);
            Assert.True(p[0].data.isSilenced && p[1].data.isSilenced);
            Assert.True(Logged("Flashbang: player 1 blinded for 3s"));
            Assert.False(Logged("for 2s"));
        }

        [Fact]
        public void ConcussionGrenadeSilencesPlayersWithinEightUnits()
        {
            // Player 1 at 4 units is within eight and player 2 at 14 is not. After 1 + 1.5 seconds
            // the silence must have ended.
            var p = Duel("Concussion Grenade", 4f, 14f);
            Block(p[0], 1f);
            Assert.True(p[1].data.isSilenced);
            Assert.False(p[2].data.isSilenced);
            EngineLoop.Run(1.5f);
            Assert.False(p[1].data.isSilenced);
        }

        [Fact]
        public void DemolitionExpertFromItsComboThrowsAKeg()
        {
            // The three ingredients must yield Demolition Expert. Contains, rather than equality,
            // lets other cards remain in the hand.
            var p = Duel(new[] { "Landmines", "Surprise Delivery", "Hot Potato" }, 4f);
            Assert.Contains(p[0].data.currentCards, c => c.cardName == "Demolition Expert");
            Block(p[0], 2f);
            Assert.True(Logged("Demolition Expert: keg thrown"));
            Assert.True(Logged("Demolition Expert: keg hit"));
        }

        [Fact]
        public void EarthquakeLandingAfterABlockHurtsNearbyPlayers()
        {
            var p = Duel("Earthquake");
            // Lifting player 0 six units up gives it a fall after the block, and the landing must
            // hurt player 1 at the default four units.
            p[0].transform.position += Vector3.up * 6f;
            Block(p[0], 2f);
            Assert.True(Logged("Earthquake by player 0"));
            Assert.True(p[1].data.health < 100f);
        }

        [Fact]
        public void FlashbangBlindsAndSlowsEveryoneWithinEightUnits()
        {
            var p = Duel("Flashbang", 4f, 14f);
            // Player 1's speed is read before the block, and after it the speed must be half that
            // value, to three decimals. Player 2 at 14 units must get no Flashbang line.
            float speed = p[1].data.stats.movementSpeed;
            Block(p[0], 1f);
            Assert.True(Logged("Flashbang: player 0 blinded") && Logged("Flashbang: player 1 blinded"));
            Assert.False(Logged("Flashbang: player 2"));
            Assert.Equal(speed * 0.5f, p[1].data.stats.movementSpeed, 3);
        }

        [Fact]
        public void FrostGrenadeFreezesADirectHitUntilItTakesDamage()
        {
            // Player 1 at the default four units takes the grenade directly. Its speed is read
            // first, so the test can check it is restored once the freeze ends.
            var p = Duel("Frost Grenade");
            float speed = p[1].data.stats.movementSpeed;
            Block(p[0], 1f);
            Assert.True(Logged("Frost Grenade: player 1 frozen for 3s"));
            Assert.NotNull(p[1].GetComponent<Frozen>());
            Assert.Equal(0f, p[1].data.stats.movementSpeed);
            p[1].data.healthHandler.CallTakeDamage(Vector2.right * 10f, p[1].transform.position, null, p[0]);
            // One step after the damage, the Frozen component must be gone and the saved speed
            // back.
            EngineLoop.Step();
            Assert.Null(p[1].GetComponent<Frozen>());
            Assert.Equal(speed, p[1].data.stats.movementSpeed);
        }

        [Fact]
        public void FrostGrenadeOnTheFloorRaisesAnIcebergThatSlows()
        {
            var p = Duel("Frost Grenade", 2f);
            // A down-right aim points the grenade at the floor, with player 1 only 2 units away.
            // The test expects an Iceberg and an IceSlow on player 1.
            p[0].data.input.aimDirection = new Vector3(1f, -1f, 0f);
            Block(p[0], 1f);
            Assert.NotEmpty(Object.FindObjectsOfType<Iceberg>());
            Assert.NotNull(p[1].GetComponent<IceSlow>());
        }

        [Fact]
        public void GravityDomeSlowsBulletsInsideItForSixSeconds()
        {
            var p = Duel("Gravity Dome", 10f);
            // Player 1 fires 5.8 seconds after the dome went up, which is within the six seconds.
            // Its bullet must carry a multiplier of 0.01, and player 0 must be unharmed so far.
            Block(p[0], 5.8f);
            Host.Shoot(p[1]);
            EngineLoop.Run(0.1f);
            var bullet = Object.FindObjectsOfType<MoveTransform>().Single();
            Assert.Equal(0.01f, bullet.multiplier, 4);
            Assert.Equal(p[0].data.maxHealth, p[0].data.health);
            // Half a second more takes the total past six seconds, and the bullet is then expected
            // to reach player 0.
            EngineLoop.Run(0.5f);
            Assert.True(p[0].data.health < p[0].data.maxHealth);
        }

        [Fact]
        public void MagicTrickTeleportsFourteenUnitsAlongTheAim()
        {
            var p = Duel("Magic Trick", 20f);
            Vector3 from = p[0].transform.position;
            // The diagonal aim (1, 0.5) checks that the fourteen units are measured along the aim,
            // not along x. The distance is compared at zero decimal places.
            p[0].data.input.aimDirection = new Vector3(1f, 0.5f, 0f);
            Block(p[0], 0.35f);
            Assert.Equal(14f, Vector3.Distance(from, p[0].transform.position), 0);
        }

        [Theory]
        [InlineData(1, 1)]
        [InlineData(2, 2)]
        public void MagicTrickCooldownOfSixSecondsHalvesPerCopy(int copies, int teleports)
        {
            // The two presses are 3.5 seconds apart. With one copy, the six-second cooldown allows
            // only one teleport. Two copies halve it to three seconds, so the second press also
            // teleports.
            var p = Duel(Enumerable.Repeat("Magic Trick", copies).ToArray(), 20f);
            p[0].data.input.aimDirection = Vector3.up;
            Block(p[0], 3.5f);
            Block(p[0], 0.5f);
            Assert.Equal(teleports, Host.Log.Count(l => l.Contains("Magic Trick: player 0 teleports")));
        }

        [Fact]
        public void MagicTrickStopsAtAWall()
        {
            var p = Duel("Magic Trick", 20f);
            // Player 0 starts ten units inside the left wall and aims left, which leaves less than
            // fourteen units of room. The teleport must still happen and must end between one and
            // two units inside the wall.
            p[0].transform.position = new Vector3(-GameSetup.HalfWidth + 10f, p[0].transform.position.y, 0f);
            p[0].data.input.aimDirection = new Vector3(-1f, 0.3f, 0f);
            Block(p[0], 0.35f);
            Assert.True(Logged("Magic Trick: player 0 teleports"));
            Assert.InRange(p[0].transform.position.x, -GameSetup.HalfWidth + 1f, -GameSetup.HalfWidth + 2f);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NukeArmedByThreeKillsWinsAVersusGameUnlessTheNukerIsKilled(bool nukerKilled)
        {
            // This is a full game rather than a Duel, with brains off. The Wanted queues set
            // before StartGame give player 0 Nuke and player 1 two Big Mags.
            var p = Host.Fresh();
            p.ForEach(q => q.GetComponent<PlayerAIBot>().enabled = false);
            GameSetup.Wanted[0] = new Queue<string>(new[] { "Nuke" });
            GameSetup.Wanted[1] = new Queue<string>(new[] { "Big Mag", "Big Mag" });
            GameSetup.StartGame();
            Host.Log.Clear();
            // In each of three battles, player 0 deals 500 damage to player 1, waiting for the
            // battle to start and then to end. In the third battle it also blocks for four
            // seconds, and that block must not start the siren.
            for (int kill = 0; kill < 3; kill++)
            {
                Until(() => GM_ArmsRace.instance.battleOngoing);
                if (kill == 2) Block(p[0], 4f);
                p[1].data.healthHandler.CallTakeDamage(Vector2.right * 500f, p[1].transform.position, null, p[0]);
                Until(() => !GM_ArmsRace.instance.battleOngoing);
            }
            Assert.False(Logged("started the siren"));
            Until(() => GM_ArmsRace.instance.battleOngoing);
            // In the fourth battle a block must start the siren. If player 0 is then killed, the
            // siren stops and the game goes on with one round for its team. Otherwise the nuke
            // launches within six seconds, the game ends and the team has three rounds.
            Block(p[0], 1f);
            Assert.True(Logged("Nuke: player 0 started the siren"));
            if (nukerKilled) p[0].data.healthHandler.CallTakeDamage(Vector2.right * 500f, p[0].transform.position, null, p[1]);
            EngineLoop.Run(6f);
            Assert.Equal(nukerKilled, Logged("Nuke: player 0's siren was stopped"));
            Assert.Equal(!nukerKilled, Logged("Nuke: player 0 launched the nuke"));
            Assert.Equal(!nukerKilled, GameSetup.GameOver);
            Assert.Equal(nukerKilled ? 1 : 3, GM_ArmsRace.instance.GetScore(p[0].teamID).rounds);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PunchingGloveShovesTheFirstOpponentUnlessItBlocks(bool blocks)
        {
            var p = Duel("Punching Glove");
            // With blocks true, player 1 presses its shield while player 0 blocks. Then neither
            // the punch line nor a shove beyond six units past player 0 may happen.
            if (blocks) p[1].data.input.shieldWasPressed = true;
            Block(p[0], 0.5f);
            Assert.Equal(!blocks, Logged("Punching Glove: player 1 punched"));
            Assert.Equal(!blocks, p[1].transform.position.x > p[0].transform.position.x + 6f);
        }

        [Theory]
        [InlineData(1, false)]
        [InlineData(2, true)]
        public void PunchingGloveReachesSixUnitsAndTwoMorePerCopy(int copies, bool punched)
        {
            // 7.5 units is beyond the six units one copy reaches but within the eight that two
            // copies reach.
            var p = Duel(Enumerable.Repeat("Punching Glove", copies).ToArray(), 7.5f);
            Block(p[0], 1f);
            Assert.Equal(punched, Logged("Punching Glove: player 1 punched"));
        }

        [Fact]
        public void SurpriseDeliveryDropsThreeCratesAndANewBatchReplacesTheOld()
        {
            var p = Duel("Surprise Delivery", 15f);
            // Crates and kegs are counted by name. The first drop must leave three, and a second
            // drop six seconds later must still leave three, so the old batch is gone.
            Block(p[0], 1f);
            Assert.Equal(3, Named("BoxData") + Named("PowderKeg"));
            Block(p[0], 5f);
            Block(p[0], 1f);
            Assert.Equal(3, Named("BoxData") + Named("PowderKeg"));
        }

        [Fact]
        public void SurpriseDeliveryCratesShotTowardAWallStayWithinTheWalls()
        {
            var p = Duel("Surprise Delivery", 15f);
            Block(p[0], 1f);
            p[0].data.input.aimDirection = Vector3.left;
            // Player 0 shoots left three times, half a second apart. Among the Rigidbody2D
            // objects, one must be past x = -30, and all must stay within plus or minus HalfWidth.
            for (int i = 0; i < 3; i++) { Host.Shoot(p[0]); EngineLoop.Run(0.5f); }
            var crates = Object.FindObjectsOfType<Rigidbody2D>();
            Assert.Contains(crates, c => c.transform.position.x < -30f);
            Assert.All(crates, c => Assert.InRange(c.transform.position.x, -GameSetup.HalfWidth, GameSetup.HalfWidth));
        }

        [Fact]
        public void TrampolineBouncesAPlayerLandingOnItAndANewPadReplacesTheOld()
        {
            var p = Duel("Trampoline", 15f);
            Block(p[0], 0.5f);
            Assert.Equal(1, Named("Trampoline picture"));
            // Player 1 is placed three units above player 0, where the pad was dropped, and player
            // 0 steps five units left out of the way.
            p[1].transform.position = p[0].transform.position + Vector3.up * 3f;
            p[0].transform.position += Vector3.left * 5f;
            float top = -100f;
            // Over 100 steps, the highest y reached by player 1 is tracked. It must end more than
            // six units above player 0.
            for (int i = 0; i < 100; i++, EngineLoop.Step()) top = Mathf.Max(top, p[1].transform.position.y);
            Assert.True(top > p[0].transform.position.y + 6f, $"p1 rose to {top}");
            EngineLoop.Run(3f);
            // After three more seconds, a new block must leave a single TrampolinePad at player
            // 0's new x, compared in whole units.
            Block(p[0], 0.5f);
            var pad = Assert.Single(Object.FindObjectsOfType<TrampolinePad>());
            Assert.Equal(p[0].transform.position.x, pad.transform.position.x, 0);
        }

        [Fact]
        public void TrickUpYourSleeveBlockRefillsTheMagazine()
        {
            var p = Duel("Trick Up Your Sleeve!", 15f);
            GunAmmo ammo = p[0].data.weaponHandler.gun.GetComponentInChildren<GunAmmo>();
            // One shot must lower the magazine by one, and a 0.1-second block must then bring it
            // back to maxAmmo.
            Host.Shoot(p[0]);
            Assert.Equal(ammo.maxAmmo - 1, ammo.currentAmmo);
            Block(p[0], 0.1f);
            Assert.Equal(ammo.maxAmmo, ammo.currentAmmo);
        }

        [Fact]
        public void VanishHidesAndHastensUntilTheFirstShotWhichStuns()
        {
            var p = Duel("Vanish", 6f);
            float speed = p[0].data.stats.movementSpeed;
            // Blocking must double player 0's speed. Its first shot, with 0.3 seconds to land,
            // must restore the speed and stun player 1 at 6 units.
            Block(p[0], 0.5f);
            Assert.Equal(speed * 2f, p[0].data.stats.movementSpeed, 3);
            Host.Shoot(p[0]);
            EngineLoop.Run(0.3f);
            Assert.Equal(speed, p[0].data.stats.movementSpeed, 3);
            Assert.True(p[1].data.isStunned);
        }

        [Fact]
        public void VanishIsRevealedByAHit()
        {
            var p = Duel("Vanish", 6f);
            float speed = p[0].data.stats.movementSpeed;
            Block(p[0], 0.5f);
            // Here player 1 shoots the vanished player 0. The hit must hurt player 0 and end its
            // speed boost.
            Host.Shoot(p[1]);
            EngineLoop.Run(0.3f);
            Assert.True(p[0].data.health < 100f);
            Assert.Equal(speed, p[0].data.stats.movementSpeed, 3);
        }

        [Fact]
        public void ZoomiesFromItsComboDoublesSpeedOnBlockForThreeSeconds()
        {
            // The three ingredients must merge into Zoomies. A block then doubles speed, and speed
            // must be back to the saved value three seconds later.
            var p = Duel(new[] { "Sugar Rush", "Spring Boots", "Momentum" }, 15f);
            Assert.Contains(p[0].data.currentCards, c => c.cardName == "Zoomies");
            float speed = p[0].data.stats.movementSpeed;
            Block(p[0], 0.5f);
            Assert.Equal(speed * 2f, p[0].data.stats.movementSpeed, 3);
            EngineLoop.Run(3f);
            Assert.Equal(speed, p[0].data.stats.movementSpeed, 3);
        }

        [Fact]
        public void SingularityFromItsComboOpensAtTheCursorAndItsCoreKills()
        {
            var p = Duel(new[] { "Earthquake", "Gravity Dome" }, 8f);
            Assert.Contains(p[0].data.currentCards, c => c.cardName == "Singularity");
            // The mouse is put on player 1's screen point so the Singularity opens on it. Player 1
            // must survive the first second and be dead 1.5 seconds later, with no
            // GravityDomeField left.
            Input.mousePosition = Camera.main.WorldToScreenPoint(p[1].transform.position);
            Block(p[0], 1f);
            Assert.False(p[1].data.dead);
            EngineLoop.Run(1.5f);
            Assert.True(p[1].data.dead);
            Assert.Empty(Object.FindObjectsOfType<GravityDomeField>());
        }

        [Fact]
        public void BulletStopFromItsComboFreezesABulletAndSendsItBack()
        {
            // Déjà Vu and Shield-o-matic must merge into Jamais Vu. Player 1's bullet must then be
            // found with its MoveTransform disabled.
            var p = Duel(new[] { "Déjà Vu", "Shield-o-matic" }, 6f);
            Assert.Contains(p[0].data.currentCards, c => c.cardName == "Jamais Vu");
            Host.Shoot(p[1]);
            EngineLoop.Run(0.3f);
            Assert.Contains(Object.FindObjectsOfType<MoveTransform>(true), m => !m.enabled);
            // A second later, player 0 must be untouched and player 1 hurt.
            EngineLoop.Run(1f);
            Assert.Equal(100f, p[0].data.health);
            Assert.True(p[1].data.health < 100f);
        }

        [Fact]
        public void ImprovedShieldTurnsABlockedBulletIntoAShield()
        {
            var p = Duel("Improved Shield", 6f);
            // The bullet is fired and player 0 then blocks within half a second. The new shield
            // must equal Gun.BaseDamage, to one decimal.
            Host.Shoot(p[1]);
            Block(p[0], 0.5f);
            Assert.Equal(Gun.BaseDamage, ShieldMono.Of(p[0]).Amount, 1);
        }

        [Fact]
        public void ImprovedShieldIsCappedAtMaxHealthAndTakesTheNextHit()
        {
            var p = Duel("Improved Shield", 6f);
            // Three blocked shots, 3.5 seconds apart, must fill the shield only up to maxHealth.
            // The next shot, not blocked, must come off the shield and leave health full.
            for (int i = 0; i < 3; i++)
            {
                Host.Shoot(p[1]);
                Block(p[0], 3.5f);
            }
            Assert.Equal(p[0].data.maxHealth, ShieldMono.Of(p[0]).Amount, 1);
            Host.Shoot(p[1]);
            EngineLoop.Run(0.3f);
            Assert.Equal(p[0].data.maxHealth, p[0].data.health);
            Assert.Equal(p[0].data.maxHealth - Gun.BaseDamage, ShieldMono.Of(p[0]).Amount, 1);
        }

        [Fact]
        public void ReflexesDodgesEveryBulletWhileEachDodgeRestartsTheWindowThenCoolsDown()
        {
            var p = Duel("Déjà Vu", 6f);
            // Three shots 0.4 seconds apart must all miss, each dodge starting the window again.
            for (int shot = 0; shot < 3; shot++)
            {
                Host.Shoot(p[1]);
                EngineLoop.Run(0.4f);
            }
            Assert.Equal(p[0].data.maxHealth, p[0].data.health);
            // After 2.5 quiet seconds the dodge is cooling down, so the next shot must hurt.
            EngineLoop.Run(2.5f);
            Host.Shoot(p[1]);
            EngineLoop.Run(0.3f);
            Assert.True(p[0].data.health < p[0].data.maxHealth);
        }

        [Theory]
        [InlineData(1, false)]
        [InlineData(2, true)]
        public void ShieldOMaticBlocksTheNextBulletByItselfEveryTwelveSecondsHalvedPerCopy(int copies, bool blocksAgain)
        {
            var p = Duel(Enumerable.Repeat("Shield-o-matic", copies).ToArray(), 6f);
            // The first bullet must count as a block with no press and do no harm.
            Host.Shoot(p[1]);
            EngineLoop.Run(0.3f);
            Assert.Equal(1, p[0].data.block.blocksDone);
            Assert.Equal(100f, p[0].data.health);
            // 6.5 seconds is past the six-second cooldown of two copies but short of one copy's
            // twelve. So only two copies block the second bullet by themselves.
            EngineLoop.Run(6.5f);
            Host.Shoot(p[1]);
            EngineLoop.Run(0.3f);
            Assert.Equal(blocksAgain ? 2 : 1, p[0].data.block.blocksDone);
            Assert.Equal(blocksAgain, p[0].data.health == 100f);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UnholyPactBlockingAnEnemyBulletChargesTheGun(bool blocks)
        {
            var p = Duel("Unholy Pact", 6f);
            Host.Shoot(p[1]);
            // Without the block, waiting the same half second must leave Boosted false.
            if (blocks) Block(p[0], 0.5f);
            else EngineLoop.Run(0.5f);
            Assert.Equal(blocks, p[0].GetComponent<UnholyPactMono>().Boosted);
        }

        [Fact]
        public void UnholyPactChargeLastsUntilTheNextReload()
        {
            var p = Duel("Unholy Pact", 6f);
            Host.Shoot(p[1]);
            Block(p[0], 0.5f);
            var pact = p[0].GetComponent<UnholyPactMono>();
            Assert.True(pact.Boosted);
            // Player 0 fires up to 20 shots, half a second apart, until its gun reports reloading.
            // Three seconds after that, the charge must be gone.
            for (int shot = 0; shot < 20 && !p[0].data.weaponHandler.gun.isReloading; shot++)
            {
                Host.Shoot(p[0]);
                EngineLoop.Run(0.5f);
            }
            EngineLoop.Run(3f);
            Assert.False(pact.Boosted);
        }
    }
}
