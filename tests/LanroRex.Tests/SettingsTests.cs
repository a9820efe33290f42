/*
 * Tests the plug-in's settings: the config file written on a first run and read back on the next,
 * how edited values are treated, the block-cooldown floor, chain crowd-control immunity and every
 * guardrail limit. The config test runs the example as a child process in a temporary folder and
 * reads its printed text. The gameplay tests build a fresh host with Host.Fresh, give cards,
 * advance time with EngineLoop and push host settings with NetworkingManager.RPC.
 * GameSetup.StartGame sends the host's values again, or a finally block restores them, so that
 * later tests see the defaults.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanroRex.Effects;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;
using Xunit;

namespace LanroRex.Tests
{
    /// <summary>The config file, the block-cooldown floor and chain-CC immunity.</summary>
    public class SettingsTests
    {
        /// <summary>
        /// Every "Section/Key" and its value as written on a first run. The first test compares the
        /// whole file against this set, so a setting that is added, removed or renamed must be
        /// changed here too.
        /// </summary>
        private static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>
        {
            ["General/Language"] = "EN", ["General/HealthBarTicks"] = "true", ["General/HealthBarScale"] = "1",
            ["Gameplay/MinBlockCooldown"] = "1.2", ["Gameplay/ChainCCImmunity"] = "true", ["Testing/SandboxTestKeys"] = "false",
            ["Guardrails/MaxDamageReduction"] = "0.85", ["Guardrails/MinSize"] = "0.4", ["Guardrails/MinShotInterval"] = "0.04",
            ["Guardrails/MaxBulletsPerShot"] = "30", ["Guardrails/MaxRegenPerSecond"] = "0.3", ["Guardrails/MaxMoveSpeed"] = "6",
            ["Guardrails/MaxBounces"] = "20", ["Guardrails/MaxBulletSpeed"] = "10", ["Guardrails/MaxExtraBlocks"] = "4",
            ["Guardrails/MaxRevives"] = "3", ["Guardrails/MinJumps"] = "1", ["Guardrails/MinMoveSpeed"] = "0.15",
            ["Guardrails/MinMaxHealth"] = "0.25", ["Guardrails/MinReloadTime"] = "0.8", ["Guardrails/MaxShotInterval"] = "6",
            ["Guardrails/MaxReloadTime"] = "10",
        };

        /// <summary>"Section/Key" to (value, described with a ## line and its default).</summary>
        private static Dictionary<string, (string value, bool described)> Read(string cfg)
        {
            // Parses the file line by line, keyed by "Section/Key", and remembers whether a "## "
            // line came before each key.
            var found = new Dictionary<string, (string, bool)>();
            // Keys that appear before any [Section] line get an empty section, giving "/Key".
            string section = "";
            // The flag is set by a "## " line and cleared after the next key, so a description
            // counts only for the key right after it.
            bool described = false;
            // The first two lines are never parsed, whatever they hold.
            foreach (string line in File.ReadAllLines(cfg).Skip(2))
            {
                // Other comment lines start with "#" without "## " and never contain a pair that
                // counts, so they are skipped.
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (line.StartsWith("## ")) described = true;
                else if (line.Contains(" = ") && !line.StartsWith("#"))
                {
                    // Split on " = " cuts at every occurrence, so only the text up to a second " =
                    // " would be kept as the value.
                    string[] kv = line.Split(" = ");
                    found[section + "/" + kv[0]] = (kv[1], described);
                    described = false;
                }
            }
            return found;
        }

        [Fact]
        public void TheConfigIsWrittenWithItsDefaultsOnTheFirstRunAndReadBackOnTheNext()
        {
            // A fresh temporary folder per run; the finally block deletes it recursively even when
            // an assertion fails.
            string dir = Directory.CreateTempSubdirectory("lanrorex-cfg").FullName;
            string cfg = Path.Combine(dir, "BepInEx", "config", "com.teltelin.rounds.chaos.cfg");
            try
            {
                // First run, with no config present: two Ninja cards, one point, seed 1. The
                // printed output is kept for the checks below.
                string first = Host.ChildExample(dir, null, "--card", "Ninja", "--card", "Ninja", "--points", "1", "--seed", "1");
                var written = Read(cfg);
                // Both sides are ordered by key, so the order in the file does not matter, but any
                // extra or missing key fails.
                Assert.Equal(Defaults.OrderBy(d => d.Key), written.Select(w => KeyValuePair.Create(w.Key, w.Value.value)).OrderBy(d => d.Key));
                Assert.All(written.Values, w => Assert.True(w.described));
                Assert.Contains("# Acceptable values: EN, FR", File.ReadAllText(cfg));
                // Two Ninjas bring the block cooldown down to the 1.2 s floor, so the printed
                // cooldown equals it.
                Assert.Contains("Block cooldown floor: 1.20 s", first);
                Assert.Contains("block: cooldown 1.2 s", first);

                // The user edits the file: a language outside the list, a negative floor and limit, others changed.
                string text = File.ReadAllText(cfg).Replace("Language = EN", "Language = DE").Replace("MinBlockCooldown = 1.2", "MinBlockCooldown = -0.5")
                    .Replace("ChainCCImmunity = true", "ChainCCImmunity = false").Replace("MaxBulletsPerShot = 30", "MaxBulletsPerShot = 5")
                    .Replace("MaxRevives = 3", "MaxRevives = -2").Replace("MaxReloadTime = 10", "MaxReloadTime = 7.5")
                    .Replace("SandboxTestKeys = false", "SandboxTestKeys = true");
                // Second run on the edited file.
                File.WriteAllText(cfg, text);
                string second = Host.ChildExample(dir, null, "--card", "Ninja", "--card", "Ninja", "--points", "1", "--seed", "1");
                // A negative floor is used as 0, which turns the floor off, so the two Ninjas now
                // show their unfloored 0.64 s.
                Assert.Contains("Block cooldown floor: 0.00 s", second);
                Assert.Contains("block: cooldown 0.64 s", second);
                Assert.Contains("Chain CC immunity: off", second);
                Assert.Contains("5 bullets/shot", second);
                // The negative MaxRevives of -2 is also treated as 0.
                Assert.Contains("0 revives per point", second);
                // The lower bound keeps its default of 0.80 while the edited upper bound of 7.5 is
                // used.
                Assert.Contains("reload 0.80-7.5s", second);
                // With SandboxTestKeys true, a sandbox run that presses F9 at 0.5 s prints no
                // tester-keys note.
                Assert.DoesNotContain("note: the tester keys", Host.ChildExample(dir, null, "--sandbox", "--seconds", "1", "--key", "F9@0.5"));
                var read = Read(cfg);
                // The language outside the accepted list has been written back as EN, while the
                // negative floor at 119 stays in the file as the user typed it and is only read as
                // 0.
                Assert.Equal("EN", read["General/Language"].value);
                Assert.Equal("-0.5", read["Gameplay/MinBlockCooldown"].value);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void BlockCooldownNeverGoesBelowTheFloorAndTheHostsFloorIsSentAtGameStart()
        {
            var players = Host.Fresh();
            // The same Block object is read before and after the RPCs, so the changes reach the
            // live component.
            Block block = players[0].data.block;
            Host.Give(players[0], "Ninja");
            Host.Give(players[0], "Ninja");
            // Two Ninjas put the cooldown exactly on the 1.2 s floor.
            Assert.Equal(1.2f, block.Cooldown(), 3);
            players[0].data.input.shieldWasPressed = true;
            // After 1 s the block is still on cooldown; 0.3 s more, 1.3 s in all, passes the 1.2 s
            // floor.
            EngineLoop.Run(1f);
            Assert.True(block.IsOnCD(), "the block came back before the 1.2 s floor");
            EngineLoop.Run(0.3f);
            Assert.False(block.IsOnCD());

            // 0 turns the floor off; the host's setting comes back at the next game start.
            NetworkingManager.RPC(typeof(BlockCooldownFloor), "RPCA_SetFloor", 0f);
            Assert.Equal(0.64f, block.Cooldown(), 3);
            // The log is cleared so that the check at 144 can only match a line printed by this
            // game start.
            Host.Log.Clear();
            // Starting a game sends the host's floor again and brings the 1.2 s cooldown back.
            GameSetup.StartGame();
            EngineLoop.Step();
            Assert.Contains(Host.Log, l => l.EndsWith("Block cooldown floor: 1.20 s"));
            Assert.Equal(1.2f, block.Cooldown(), 3);
        }

        [Fact]
        public void FourSecondsOfStunAndSilenceWithinSevenGiveThreeSecondsOfImmunity()
        {
            var players = Host.Fresh();
            // Chain CC is counted within a point, as the next test shows, so a new point is
            // started before counting.
            Host.NewPoint();
            CharacterData data = players[1].data;
            // Timeline: stun from 0 to 2 s, a gap to 2.2 s, then silence from 2.2 s. At 3.8 s 3.6
            // s of CC have built up and the silence holds; at 4.2 s the total reaches 4 s, all
            // within 7 s of the first stun, and the silence is cut short.
            data.stunHandler.AddStun(2f);
            EngineLoop.Run(2.2f);
            data.silenceHandler.RPCA_AddSilence(5f);
            EngineLoop.Run(1.6f);
            Assert.True(data.isSilenced);
            EngineLoop.Run(0.4f);
            Assert.False(data.isSilenced, "the silence was not ended at 4 s of CC");
            Assert.Contains(Host.Log, l => l.Contains("Chain CC: player 1") && l.EndsWith("immune for 3s"));
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<TextMesh>(), t => t.text == "CC IMMUNE!");
            // While immune, both a new stun and a new silence are ignored at once.
            data.stunHandler.AddStun(1f);
            data.silenceHandler.RPCA_AddSilence(1f);
            Assert.False(data.isStunned || data.isSilenced, "an immune player was stunned or silenced");
            // The stun at 167 lands once the 3 s of immunity are over.
            EngineLoop.Run(3f);
            data.stunHandler.AddStun(1f);
            Assert.True(data.isStunned, "the immunity outlasted 3 s");
            // Only the player who was stunned and silenced is affected.
            Assert.False(players[0].data.isStunned);
            // The closing new point leaves a fresh point for the next test.
            Host.NewPoint();
        }

        [Fact]
        public void ChainCCIsOffWhenTheHostSaysSoAndChainsDoNotCarryIntoTheNextPoint()
        {
            var players = Host.Fresh();
            Host.NewPoint();
            CharacterData data = players[1].data;
            // 3 s of stun, a new point, then 2 s of silence: the 3 s before the point do not count.
            data.stunHandler.AddStun(3f);
            // If the 3 s carried over, 1 s of silence would reach 4 s and end it; at 1.5 s it must
            // still hold.
            EngineLoop.Run(3.1f);
            Host.NewPoint();
            data.silenceHandler.RPCA_AddSilence(2f);
            EngineLoop.Run(1.5f);
            Assert.True(data.isSilenced, "the chain carried over the point start");
            EngineLoop.Run(1f);

            // The setting is sent as an RPC to the type, so the change is shared. The finally
            // block turns it back on so that a failed assertion does not leave it off for later
            // tests.
            NetworkingManager.RPC(typeof(ChainCC), "RPCA_SetEnabled", false);
            try
            {
                // A 6 s stun goes past the 4 s threshold by 5 s, yet with the feature off it must
                // last.
                data.stunHandler.AddStun(6f);
                EngineLoop.Run(5f);
                Assert.True(data.isStunned, "chain-CC immunity acted while off");
            }
            finally { NetworkingManager.RPC(typeof(ChainCC), "RPCA_SetEnabled", true); }
            Host.NewPoint();
        }

        /// <summary>Velocity after one frame of running right from rest (the bot's brain taken off).</summary>
        private static float RunSpeed(Player player)
        {
            // The bot is destroyed so that it cannot overwrite the input during the measured
            // frame.
            UnityEngine.Object.DestroyImmediate(player.GetComponent<PlayerAIBot>());
            player.data.isPlaying = true;
            player.data.input.direction = Vector3.right;
            // Starting from zero velocity, one step measures the speed gained in a single frame.
            // Tests compare two players' values as a ratio, so the base speed cancels out.
            player.data.playerVel.velocity = Vector2.zero;
            EngineLoop.Step();
            return player.data.playerVel.velocity.x;
        }

        /// <summary>The bullets of one shot of the game's gun.</summary>
        private static List<ProjectileHit> Shoot(Player player)
        {
            // A snapshot of existing bullets, so that Except at 215 leaves only the ones this
            // Attack call spawned.
            var before = UnityEngine.Object.FindObjectsOfType<ProjectileHit>().ToList();
            player.data.weaponHandler.gun.Attack(1f, true);
            return UnityEngine.Object.FindObjectsOfType<ProjectileHit>().Except(before).ToList();
        }

        [Theory]
        [InlineData("MaxDamageReduction")]
        [InlineData("MinSize")]
        [InlineData("MinShotInterval")]
        [InlineData("MaxShotInterval")]
        [InlineData("MaxBulletsPerShot")]
        [InlineData("MaxRegenPerSecond")]
        [InlineData("MaxMoveSpeed")]
        [InlineData("MinMoveSpeed")]
        [InlineData("MaxBounces")]
        [InlineData("MaxBulletSpeed")]
        [InlineData("MaxExtraBlocks")]
        [InlineData("MaxRevives")]
        [InlineData("MinJumps")]
        [InlineData("MinMaxHealth")]
        [InlineData("MinReloadTime")]
        [InlineData("MaxReloadTime")]
        public void EachGuardrailHoldsAgainstCardsThatPushPastIt(string limit)
        {
            // Each case pushes one stat past its default limit and checks the result equals the
            // limit. Host.Fresh resets the players for every case.
            var players = Host.Fresh();
            Player p = players[0];
            CharacterData data = p.data;
            Gun gun = data.weaponHandler.gun;
            GunAmmo ammo = gun.GetComponentInChildren<GunAmmo>();
            switch (limit)
            {
                case "MaxDamageReduction": // four shells keep 1/16 of a hit; at least 15% gets through
                    Host.Give(p, "Tortoise Shell", 4);
                    EngineLoop.Run(1f);
                    float before = data.health;
                    data.healthHandler.CallTakeDamage(Vector2.down * 100f, p.transform.position);
                    // 100 damage with 85% reduction at most lets exactly 15 through.
                    Assert.Equal(15f, before - data.health, 1);
                    break;
                case "MinSize":
                    Host.Give(p, "Mighty Small", 6);
                    // The scale formula worked out with the size multiplier held at the 0.4 floor.
                    Assert.Equal(1.2f * Mathf.Pow(data.maxHealth / 100f * 1.2f, 0.2f) * 0.4f, p.transform.localScale.x, 3);
                    break;
                case "MinShotInterval":
                    Host.Give(p, "Double Tap", 12);
                    // Twelve Double Taps would shorten the interval further; it is held at 0.04 s.
                    Assert.Equal(0.04f, gun.usedCooldown, 4);
                    break;
                case "MaxShotInterval":
                    Host.Give(p, "Actual Shotgun", 4);
                    // Four Actual Shotguns would lengthen the interval further; it is held at 6 s.
                    Assert.Equal(6f, gun.usedCooldown, 4);
                    break;
                case "MaxBulletsPerShot":
                    Host.Give(p, "Actual Shotgun", 7);
                    int count = gun.numberOfProjectiles;
                    // Exactly 30 bullets spawn while the gun's numberOfProjectiles stays as the
                    // cards set it, so the cap acts when firing and leaves the stat alone.
                    Assert.Equal(30, Shoot(p).Count);
                    Assert.Equal(count, gun.numberOfProjectiles);
                    break;
                case "MaxRegenPerSecond":
                    Host.Give(p, "Troll Regeneration", 8);
                    EngineLoop.Step();
                    // Drop to 20% of max health; after 1 s the gain must be 30% of max, rounded to
                    // whole points.
                    data.healthHandler.CallTakeDamage(Vector2.down * data.maxHealth * 0.8f, p.transform.position);
                    float low = data.health;
                    EngineLoop.Run(1f);
                    Assert.Equal(0.3f * data.maxHealth, data.health - low, 0);
                    break;
                case "MaxMoveSpeed":
                    Host.Give(p, "Ninja", 3);
                    // The ratio to the unbuffed player 1 must be exactly the 6× cap.
                    Assert.Equal(6f, RunSpeed(p) / RunSpeed(players[1]), 2);
                    break;
                case "MinMoveSpeed": // no card of this pack slows that much: another pack's stat
                    // The stat is set directly: 0.05 is below the 0.15 floor, so the ratio comes
                    // out at 0.15.
                    data.stats.movementSpeed = 0.05f;
                    Assert.Equal(0.15f, RunSpeed(p) / RunSpeed(players[1]), 3);
                    break;
                case "MaxBounces":
                    Host.Give(p, "Rubber Gun", 8);
                    // Every bullet of the shot carries exactly 20 reflects.
                    Assert.All(Shoot(p), b => Assert.Equal(20, b.GetComponent<RayHitReflect>().reflects));
                    break;
                case "MaxBulletSpeed":
                    Host.Give(p, "Long Barrel", 4);
                    // The speed of each bullet is the 10× cap times Gun.BaseSpeed.
                    Assert.All(Shoot(p), b => Assert.Equal(10f * Gun.BaseSpeed, b.GetComponent<MoveTransform>().localForce.magnitude, 1));
                    break;
                case "MaxExtraBlocks":
                    Host.Give(p, "Orb of Lesser Defense", 5);
                    data.input.shieldWasPressed = true;
                    EngineLoop.Run(1.5f);
                    // Five Orbs leave additionalBlocks at 5, but only 1 + 4 blocks are done, so
                    // the cap acts when blocking and leaves the stat alone.
                    Assert.Equal(5, data.block.blocksDone);
                    Assert.Equal(5, data.block.additionalBlocks);
                    break;
                case "MaxRevives":
                    Host.Give(p, "It rains, it pours!", 5);
                    // A revive sets the remaining respawns, and five cards' worth is held at 3.
                    data.healthHandler.Revive(true);
                    EngineLoop.Step();
                    Assert.Equal(3, data.stats.remainingRespawns);
                    break;
                case "MinJumps": // no card of this pack takes jumps away: another pack's stat
                    // Zero jumps are raised to the floor of 1 within one step.
                    data.jumps = 0;
                    EngineLoop.Step();
                    Assert.Equal(1, data.jumps);
                    break;
                case "MinMaxHealth":
                    Host.Give(p, "Glass Cannon", 3);
                    // Three Glass Cannons would give 100 × 0.4³ = 6.4; the floor of 0.25 of 100
                    // holds it at 25.
                    Assert.Equal(25f, data.maxHealth, 3);
                    break;
                case "MinReloadTime":
                    Host.Give(p, "Deep Wounds", 3);
                    Assert.Equal(0.8f, ammo.ReloadTime(), 4);
                    break;
                case "MaxReloadTime":
                    Host.Give(p, "Big Mag", 6);
                    // Six Big Mags would give 2 × 1.35⁶ ≈ 12.1 s; the cap holds the reload time at
                    // 10 s.
                    Assert.Equal(10f, ammo.ReloadTime(), 4);
                    break;
            }
            // No engine error may be logged in any case.
            Assert.Equal(0, EngineLoop.ErrorCount);
        }

        [Fact]
        public void AZeroGuardrailMeansNoLimitUntilTheHostSendsItsValuesAtGameStart()
        {
            var players = Host.Fresh();
            // Sending every limit as zero removes each limit on this client.
            NetworkingManager.RPC(typeof(Guardrails), "RPCA_Set", 0f, 0f, 0f, 0, 0f, 0f, 0, 0f);
            NetworkingManager.RPC(typeof(Guardrails), "RPCA_SetMore", 0, 0, 0, 0f, 0f, 0f, 0f, 0f);
            Host.Give(players[0], "Glass Cannon", 3);
            Host.Give(players[0], "Big Mag", 6);
            GunAmmo ammo = players[0].data.weaponHandler.gun.GetComponentInChildren<GunAmmo>();
            // Unlimited, three Glass Cannons reach the full 100 × 0.4³ = 6.4.
            Assert.Equal(6.4f, players[0].data.maxHealth, 2);
            // Unlimited, six Big Mags reach 2 × 1.35⁶ ≈ 12.1 s.
            Assert.Equal(2f * Mathf.Pow(1.35f, 6), ammo.ReloadTime(), 3);
            // A game start sends the host's limits again. The existing reload time is re-clamped
            // to 10 s, and cards given after it, at 341, are clamped too.
            GameSetup.StartGame();
            EngineLoop.Step();
            Assert.Equal(10f, ammo.ReloadTime(), 4);
            Host.Give(players[1], "Glass Cannon", 3);
            Assert.Equal(25f, players[1].data.maxHealth, 3);
        }
    }
}
