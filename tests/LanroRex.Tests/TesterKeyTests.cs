/*
 * Tests the sandbox tester keys in two ways. Whole example runs happen in child processes whose
 * prepared config turns SandboxTestKeys on or off, and their logs and written files are checked.
 * In-process tests add the TestTools component directly, press keys through Input.Press and
 * Release around one EngineLoop.Step, and then inspect players, cards, the card menu and Darkness
 * objects. Each child run gets its own temporary folder, which is deleted afterwards. In-process
 * tests start from Host.Fresh and always remove the tools and close the card menu, so that state
 * does not leak into the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanroRex.Cards;
using ModdingUtils.AIMinion.Extensions;
using UnboundLib.Utils.UI;
using UnityEngine;
using Xunit;

namespace LanroRex.Tests
{
    /// <summary>The sandbox tester keys (SandboxTestKeys) and the card list the tools write.</summary>
    public class TesterKeyTests
    {
        /// <summary>
        /// Each --key value is a key and the second of the run at which it is pressed. The
        /// 21-second run outlasts both the last key at 7 s and the card list, which the tools write
        /// 20 s after they start.
        /// </summary>
        private static readonly string[] AllKeys = { "--sandbox", "--seconds", "21", "--seed", "3", "--card", "Big Mag", "--key", "F9@1",
            "--key", "F1@1.5", "--key", "F1@2", "--key", "F2@2.5", "--key", "F8@4", "--key", "F10@5", "--key", "Shift+F10@6", "--key", "F11@7" };

        /// <summary>
        /// The example as a user runs it, in a child process with its own working folder and a prepared
        /// config: the plug-in reads SandboxTestKeys once at start, and this process has started it already.
        /// </summary>
        private static (string output, string folder) Run(bool testKeys, params string[] args)
        {
            // A fresh unique folder per run keeps the config and card list of the two child runs
            // apart.
            string folder = Directory.CreateTempSubdirectory("lanrorex-keys-").FullName;
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            // The config file is named after ModId and sets SandboxTestKeys in its Testing
            // section, which the child reads when it starts.
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", LanroRex.ModId + ".cfg"),
                $"[Testing]\nSandboxTestKeys = {(testKeys ? "true" : "false")}\n");
            // The folder is returned so the caller can read the card list from it and delete it.
            return (Host.ChildExample(folder, null, args), folder);
        }

        [Fact]
        public void WithSandboxTestKeysTheKeysWorkInTheSandboxAndTheCardListIsWritten()
        {
            var (output, folder) = Run(true, AllKeys);
            try
            {
                foreach (string line in new[] { "Test: removing all cards", "Test: pick phase", "Test: Heart of Darkness preview",
                    "Test: spawning a dummy (100000 HP)", "Test: spawning a bot", "Test: wrote 161 cards to" })
                    Assert.Contains("[Info   :LanroRex] " + line, output);
                // F9 took Big Mag away, F2 gave one card; Shift+F10's dummy has the player's max HP.
                var end = System.Text.RegularExpressions.Regex.Match(output, @"after 21\.0 s\n  player 0 \(team 0\)[^/]*/(\d+); cards: ([^,\n]+)\n");
                Assert.True(end.Success, output);
                // Big Mag was given by --card, so it can only be missing from the front of the
                // list if F9 removed it.
                Assert.NotEqual("Big Mag", end.Groups[2].Value);
                Assert.Contains($"Test: spawning a dummy ({end.Groups[1].Value} HP)", output);
                Assert.DoesNotContain("note: the tester keys", output);
                // The run's summary must report no errors, even after every key has fired.
                Assert.Contains("; 0 errors", output);
                var csv = File.ReadAllLines(Path.Combine(folder, "BepInEx", "LanroRex card list.csv"));
                Assert.Equal("Mod;Card;Rarity;Enabled", csv[0]);
                // The list holds 162 lines: the header plus the 161 cards the log reports.
                Assert.Equal(162, csv.Length);
                Assert.Contains("Teltelin;Big Mag;Common;True", csv);
                // Rows can carry False in the Enabled column, so the list is not limited to
                // enabled cards.
                Assert.Contains("Teltelin;Kingpin;Epic;False", csv);
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void WithoutSandboxTestKeysNoKeyDoesAnythingAndNoCardListIsWritten()
        {
            var (output, folder) = Run(false, AllKeys);
            try
            {
                // The example still presses F11 at 7.02 s, so the absence of any Test: line below
                // shows the keys were pressed and ignored.
                Assert.Contains("[example] 7.02 s: press F11", output);
                // Only the text from the final summary onward is searched, so Big Mag must still
                // be the first card after 21 s.
                Assert.Contains("cards: Big Mag", output.Substring(output.IndexOf("after 21.0 s")));
                Assert.DoesNotContain("Test:", output);
                Assert.Contains("note: the tester keys work only with --sandbox and SandboxTestKeys = true", output);
                Assert.False(File.Exists(Path.Combine(folder, "BepInEx", "LanroRex card list.csv")));
            }
            finally { Directory.Delete(folder, true); }
        }

        /// <summary>
        /// The tools in this process, added to the plug-in's object as LanroRex.Start does when SandboxTestKeys is
        /// true (the setting itself is read once per process; the child runs above read it from a prepared file).
        /// </summary>
        private static void WithTools(Action run)
        {
            var tools = LanroRex.Instance.gameObject.AddComponent<TestTools>();
            try { run(); }
            finally
            {
                // DestroyImmediate removes the tools at once instead of at the end of the frame,
                // before the next test's setup.
                UnityEngine.Object.DestroyImmediate(tools);
                // menuOpen is static, so a menu left open by F1 would otherwise stay open for
                // later tests.
                if (ToggleCardsMenuHandler.menuOpen) ToggleCardsMenuHandler.Close();
            }
        }

        private static void Press(params KeyCode[] keys)
        {
            // All keys are held during the same single step and released only afterwards, which is
            // how Shift+F10 registers as one combination.
            foreach (var k in keys) Input.Press(k);
            EngineLoop.Step();
            foreach (var k in keys) Input.Release(k);
        }

        [Fact]
        public void TheDummyKeysSpawnAPassiveDummySixUnitsRightAndF11ABotOnTheNextTeam()
        {
            var me = Host.Fresh(bots: 1, sandbox: true)[0];
            WithTools(() =>
            {
                EngineLoop.Step();
                Host.Give(me, "Big Mag");
                // The expected spot is taken before the key is pressed: six units to the right of
                // the player.
                var spot = me.transform.position + Vector3.right * 6f;
                Press(KeyCode.F10);
                // The spawn is given 0.3 s of engine time to complete before the dummy is looked
                // up.
                EngineLoop.Run(0.3f);
                var dummy = PlayerManager.instance.players.Single(p => p != me);
                // The dummy is checked for 100000 max HP, the team after the player's, and the
                // AI-minion flag.
                Assert.Equal((100000f, me.teamID + 1, true), (dummy.data.maxHealth, dummy.teamID, dummy.data.GetAdditionalData().isAIMinion));
                Assert.True(Vector3.Distance(spot, dummy.transform.position) < 0.1f);
                Assert.Null(dummy.GetComponent<PlayerAIBot>());
                // Sized as a 100-HP body, like the player.
                Assert.Equal(me.transform.localScale.x, dummy.transform.localScale.x, 3);
                // The dummy's data must not appear among PlayerAssigner's players.
                Assert.DoesNotContain(dummy.data, PlayerAssigner.instance.players);

                Press(KeyCode.LeftShift, KeyCode.F10);
                EngineLoop.Run(0.3f);
                // The Shift variant adds a third player whose max HP equals the player's own,
                // which is 100 here.
                Assert.Contains(PlayerManager.instance.players, p => p != me && p != dummy && p.data.maxHealth == me.data.maxHealth);

                // The count is taken before F11 so the new bot can be identified as the last
                // player and the count shown to rise by exactly one.
                int before = PlayerManager.instance.players.Count;
                Press(KeyCode.F11);
                EngineLoop.Step();
                var bot = PlayerManager.instance.players.Last();
                Assert.Equal(before + 1, PlayerManager.instance.players.Count);
                Assert.Equal(me.teamID + 1, bot.teamID);
                Assert.NotNull(bot.GetComponent<PlayerAIBot>());

                Press(KeyCode.F8);
                // F8 creates exactly one Darkness object.
                Assert.Single(UnityEngine.Object.FindObjectsOfType<Darkness>());
                Press(KeyCode.F9);
                EngineLoop.Step();
                // After F9 and one more step, the player holds no cards at all.
                Assert.Empty(me.data.currentCards);
            });
        }

        [Fact]
        public void F1OpensTheCardMenuWhereAClickGivesTheCardAndOnlyF1WorksWhileItIsOpen()
        {
            var me = Host.Fresh(bots: 1, sandbox: true)[0];
            WithTools(() =>
            {
                Press(KeyCode.F1);
                Assert.True(ToggleCardsMenuHandler.menuOpen);
                // While the card menu is open, F10 is ignored, so the player count stays at one.
                Press(KeyCode.F10);
                EngineLoop.Step();
                Assert.Single(PlayerManager.instance.players);
                // The menu entry for Big Mag is found by card name, and its Value action is
                // invoked, as a click would do.
                ToggleCardsMenuHandler.cardObjs.Single(o => o.Key.name == BigMag.Card.name).Value();
                Assert.Contains(me.data.currentCards, c => c.cardName == "Big Mag");
                Assert.Contains($"[Info   :LanroRex] Test: giving Big Mag to player {me.playerID} (card menu)", Host.Log);
                // F1 still works while the menu is open and closes it.
                Press(KeyCode.F1);
                Assert.False(ToggleCardsMenuHandler.menuOpen);
            });
        }

        [Fact]
        public void F2PlaysAPickOfThisPacksCardsThenThePickEndHooksMergeWithTheSecretIngredientAndDealChaosEnginesExtraPick()
        {
            var me = Host.Fresh(bots: 1, sandbox: true)[0];
            WithTools(() =>
            {
                Host.Give(me, "Flashbang");
                Host.Give(me, "Secret Ingredient");
                Host.Give(me, "Chaos Engine");
                // The hand may hold any card of the pool: here one of another pack as well.
                var other = UnityEngine.Object.Instantiate(BigMag.Card.gameObject);
                UnityEngine.Object.DestroyImmediate(other.GetComponent<ChaosCard>());
                other.name = "Not ours";
                var pool = CardChoice.instance.cards;
                CardChoice.instance.cards = pool.Append(other.GetComponent<CardInfo>()).ToArray();
                var dealt = new List<ChaosCard>();
                var hold = CardChoice.Chooser;
                // The replaced Chooser records the ChaosCard of every card in each dealt hand and
                // always picks index 0.
                CardChoice.Chooser = (choice, hand) => { dealt.AddRange(hand.Select(c => c.GetComponent<ChaosCard>())); return 0; };
                try
                {
                    Press(KeyCode.F2);
                    EngineLoop.Run(1.5f);
                }
                finally
                {
                    // The real Chooser and pool are restored even if the pick throws, so that
                    // later tests deal normally.
                    CardChoice.Chooser = hold;
                    CardChoice.instance.cards = pool;
                }
                Assert.Contains($"[Info   :LanroRex] Chaos Engine: player {me.playerID} gets an extra pick", Host.Log);
                Assert.NotEmpty(dealt);
                // Every dealt card has a ChaosCard, so F2 dealt only this pack's cards despite the
                // foreign card in the pool.
                Assert.All(dealt, c => Assert.NotNull(c));
                // Flashbang and Secret Ingredient are gone and ClusterBang is present: this is the
                // merge done by the pick-end hooks.
                Assert.Contains(me.data.currentCards, c => c == ClusterBang.Card);
                Assert.DoesNotContain(me.data.currentCards, c => c == SecretIngredient.Card || c == Flashbang.Card);
            });
        }

        [Fact]
        public void TheKeysDoNothingOutsideTheSandboxOrWhileTheConsoleIsTyping()
        {
            // The first pass runs outside the sandbox. The second runs inside it but with the
            // console typing. Each condition alone must block every key.
            foreach (bool sandbox in new[] { false, true })
            {
                var me = Host.Fresh(bots: 1, sandbox: sandbox)[0];
                WithTools(() =>
                {
                    Host.Give(me, "Big Mag");
                    // Typing is switched on only in the sandbox pass and is always switched off
                    // afterwards.
                    DevConsole.isTyping = sandbox;
                    try
                    {
                        foreach (var key in new[] { KeyCode.F1, KeyCode.F2, KeyCode.F8, KeyCode.F9, KeyCode.F10, KeyCode.F11 }) Press(key);
                        EngineLoop.Run(0.5f);
                    }
                    finally { DevConsole.isTyping = false; }
                    Assert.False(ToggleCardsMenuHandler.menuOpen);
                    Assert.Single(PlayerManager.instance.players);
                    Assert.Empty(UnityEngine.Object.FindObjectsOfType<Darkness>());
                    // The single card is the Big Mag given above, untouched by F9.
                    Assert.Single(me.data.currentCards);
                });
            }
        }

        [Fact]
        public void TheCardListIsWrittenTwentySecondsAfterTheToolsStart()
        {
            Host.Fresh(bots: 0);
            string path = Path.Combine(BepInEx.Paths.BepInExRootPath, "LanroRex card list.csv");
            // Any older list is deleted first, so that only a file written by these tools can pass
            // the check.
            File.Delete(path);
            WithTools(() =>
            {
                // At 19.9 s no file exists yet. By 20.1 s the full list of 162 lines must be
                // present.
                EngineLoop.Run(19.9f);
                Assert.False(File.Exists(path));
                EngineLoop.Run(0.2f);
                Assert.Equal(162, File.ReadAllLines(path).Length);
            });
            // The list is deleted again afterwards, so later tests start without it.
            File.Delete(path);
        }
    }
}
