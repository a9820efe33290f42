using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanroRex.Cards;
using ModdingUtils.AIMinion.Extensions;
using TMPro;
using UnboundLib;
using UnboundLib.Utils;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LanroRex.Tests
{
    /// <summary>Issue 9: French text, the FR toggle, sounds, card art, the card bar highlight, the wait screen.</summary>
    public class Issue9JobTests
    {
        private static List<CardInfo> Pack() => CardManager.cards.Values.Select(c => c.cardInfo)
            .Where(c => c != null && c.GetComponent<ChaosCard>() != null).ToList();

        /// <summary>The General/Language setting as the player sets it (the entry is bound once; Bind hands it back).</summary>
        private static void Language(string value) => LanroRex.Instance.Config.Bind("General", "Language", "EN").Value = value;

        /// <summary>Shows a card as the game does (spawned and drawn on its first frame).</summary>
        private static GameObject Show(CardInfo card, float x = 0f) =>
            CardChoice.instance.Spawn(card.gameObject, new Vector3(x, 500f, 0f), Quaternion.identity);

        private static (string name, string effect, string[] rows) Face(GameObject card)
        {
            var d = card.GetComponentInChildren<CardInfoDisplayer>();
            var rows = d.grid.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToArray();
            return (d.nameText.text, d.effectText.text, rows);
        }

        [Fact]
        public void WithLanguageFrEveryCardIsDrawnInFrenchAndWithEnInEnglish()
        {
            Host.Fresh();
            var pack = Pack();
            try
            {
                Language("FR");
                var shown = pack.Select((c, i) => Show(c, i * 10f)).ToList();
                EngineLoop.Step();
                var fr = shown.Select(Face).ToList();
                // Every description is French; titles the same in both languages (Ninja, Uzi...) stay.
                Assert.All(pack.Zip(fr), p => Assert.NotEqual(p.First.cardDestription, p.Second.effect));
                Assert.True(pack.Zip(fr).Count(p => p.First.cardName.ToUpper() != p.Second.name) >= 140);
                var achoo = fr[pack.IndexOf(Achoo.Card)];
                Assert.Equal("ATCHOUM!", achoo.name);
                Assert.Contains("PV", achoo.rows);
                Assert.Contains("Recharge blocage", achoo.rows);

                // Back to EN: cards drawn now show the game's own text.
                Language("EN");
                shown = pack.Select((c, i) => Show(c, i * 10f)).ToList();
                EngineLoop.Step();
                Assert.All(pack.Zip(shown.Select(Face)), p => Assert.Equal(
                    (p.First.cardName.ToUpper(), p.First.cardDestription, string.Join("|", p.First.cardStats.SelectMany(s => new[] { s.stat, s.amount }))),
                    (p.Second.name, p.Second.effect, string.Join("|", p.Second.rows))));
            }
            finally { Language("EN"); }
        }

        [Fact]
        public void WithLanguageFrPopupsAndWorldTextsAreFrench()
        {
            var players = Host.Fresh(sandbox: true);
            try
            {
                Language("FR");
                Host.Give(players[0], "Achoo!");
                players[0].data.input.shieldWasPressed = true;
                EngineLoop.Run(0.3f);
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<TextMesh>(), t => t.text == "ATCHOUM!");
                // A sandbox combo merges at once; its pop-up comes through Loc.F.
                Unbound.ShownPopups.Clear();
                Host.Give(players[1], "Flashbang");
                Host.Give(players[1], "Concussion Grenade");
                EngineLoop.Run(1f);
                Assert.Contains(Unbound.ShownPopups, m => m.Contains("a trouvé un combo secret: Bang à fragmentation!"));
            }
            finally { Language("EN"); }
        }

        [Fact]
        public void TheFrToggleWhilePickingFlipsTheLanguageWritesTheSettingAndReLettersTheHand()
        {
            Host.Fresh();
            var hold = CardChoice.Chooser;
            CardChoice.Chooser = (choice, hand) => -1;
            try
            {
                // Not picking: no toggle is drawn, so a click finds nothing.
                GUI.ClickNext = " FR";
                EngineLoop.Step();
                Assert.False(Loc.French);
                GUI.ClickNext = null;

                CardChoice.instance.StartCoroutine(CardChoice.instance.DoPick(1, 0, PickerType.Player));
                EngineLoop.Run(0.1f);
                var hand = CardChoice.instance.spawnedCards.Where(c => c.GetComponent<ChaosCard>() != null).ToList();
                Assert.NotEmpty(hand);
                var english = hand.Select(c => Face(c).effect).ToList();
                GUI.ClickNext = " FR";
                EngineLoop.Step();
                Assert.True(Loc.French);
                Assert.Contains("Language = FR", File.ReadAllText(LanroRex.Instance.Config.ConfigFilePath));
                Assert.All(hand.Zip(english), p => Assert.NotEqual(p.Second, Face(p.First).effect));
                GUI.ClickNext = " FR";
                EngineLoop.Step();
                Assert.False(Loc.French);
                Assert.Equal(english, hand.Select(c => Face(c).effect));
            }
            finally
            {
                CardChoice.Chooser = hold;
                Language("EN");
            }
        }

        [Fact]
        public void All23SoundsLoadFromThePluginFolderAndACardPlaysItsClip()
        {
            var players = Host.Fresh();
            EngineLoop.Run(1f);
            var clips = typeof(Sounds).GetProperties().Where(p => p.PropertyType == typeof(AudioClip)).Select(p => (AudioClip)p.GetValue(null)).ToList();
            Assert.Equal(23, clips.Count);
            Assert.All(clips, c => Assert.True(c != null && c.length > 0f));
            Assert.Contains(clips, c => c.name == "Chain lightning PROC");
            Host.Give(players[0], "Achoo!");
            players[0].data.input.shieldWasPressed = true;
            EngineLoop.Run(0.1f);
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<AudioSource>(), s => s.clip == Sounds.Sneeze && s.isPlaying && s.spatialBlend == 0f);
        }

        [Theory]
        [InlineData("Actual Shotgun", "Shotgun")]
        [InlineData("Revolver", "Revolver")]
        [InlineData("Big Mag", null)]
        public void AShotgunOrRevolverShotPlaysItsClipInsteadOfTheGamesShotSound(string card, string clip)
        {
            var players = Host.Fresh(sandbox: true);
            EngineLoop.Run(0.5f);
            Host.Give(players[0], card);
            var gun = players[0].data.weaponHandler.gun;
            int gameShots = gun.soundGun.shotsPlayed;
            var heard = new HashSet<string>();
            for (int i = 0; i < 150; i++)
            {
                EngineLoop.Step();
                foreach (var s in UnityEngine.Object.FindObjectsOfType<AudioSource>()) heard.Add(s.clip.name);
            }
            Assert.True(gun.sinceAttack < 3f, "player 0 did not shoot");
            Assert.Equal(clip == null, gun.soundGun.shotsPlayed > gameShots);
            Assert.Equal(clip != null, heard.Contains("Shotgun") || heard.Contains("Revolver"));
            if (clip != null) Assert.Contains(clip, heard);
        }

        [Fact]
        public void EveryCardsArtBuildsItsPiecesWhenShownAndAnimatesInUnscaledTime()
        {
            Host.Fresh();
            var pack = Pack();
            var shown = pack.Select((c, i) => Show(c, i * 10f)).ToList();
            EngineLoop.Step();
            Time.timeScale = 0f;
            try
            {
                var arts = shown.Select(c => c.GetComponentInChildren<CardArtAnimation>()).ToList();
                Assert.All(arts, a => Assert.NotNull(a));
                string Pose(CardArtAnimation a) => string.Join(";", a.GetComponentsInChildren<Image>(true)
                    .Select(im => $"{im.rectTransform.anchorMin}{im.rectTransform.sizeDelta}{im.rectTransform.localEulerAngles}{im.color}{im.enabled}"));
                var poses = new List<string>[arts.Count];
                for (int f = 0; f < 100; f++)
                {
                    for (int a = 0; a < arts.Count; a++) (poses[a] ??= new List<string>()).Add(Pose(arts[a]));
                    EngineLoop.Run(0.1f);
                }
                Assert.All(arts, a => Assert.NotEmpty(a.GetComponentsInChildren<Image>(true)));
                Assert.All(arts, a => Assert.All(a.GetComponentsInChildren<Image>(true), im => Assert.NotNull(im.sprite)));
                // Better Call Saul's art is a still poster, placed the same every frame (BetterCallSaulArt).
                Assert.All(pack.Zip(poses).Where(p => p.First != BetterCallSaul.Card),
                    p => Assert.True(p.Second.Distinct().Count() > 1, p.First.cardName + " does not move"));
            }
            finally { Time.timeScale = 1f; }
            Assert.DoesNotContain(Host.Log, l => l.Contains("not found"));
        }

        [Fact]
        public void ASecretComboShowsItsResultOnThePlayersCardBarForAWhile()
        {
            var players = Host.Fresh(sandbox: true);
            Host.Give(players[1], "Flashbang");
            Host.Give(players[1], "Concussion Grenade");
            var bar = CardBarHandler.instance.cardBars[players[1].playerID];
            float shown = 0f;
            for (int i = 0; i < 300; i++)
            {
                EngineLoop.Step();
                if (bar.hovered == null) continue;
                Assert.Equal(ClusterBang.Card, bar.hovered);
                Assert.NotNull(bar.GetComponentInChildren<CardInfo>());
                shown += Time.unscaledDeltaTime;
            }
            Assert.InRange(shown, 3.45f, 3.55f);
            Assert.Null(bar.GetComponentInChildren<CardInfo>());
        }

        private static readonly string[] AllKeys = { "--sandbox", "--seconds", "21", "--seed", "3", "--card", "Big Mag", "--key", "F9@1",
            "--key", "F1@1.5", "--key", "F1@2", "--key", "F2@2.5", "--key", "F8@4", "--key", "F10@5", "--key", "Shift+F10@6", "--key", "F11@7" };

        /// <summary>
        /// The example as a user runs it, in a child process with its own working folder and a prepared
        /// config: the plug-in reads SandboxTestKeys once at start, and this process has started it already.
        /// </summary>
        private static (string output, string folder) Run(bool testKeys, params string[] args) => Run(testKeys, true, args);

        /// <summary>Without sounds, the plug-in and the example run from a copy of the build that has no .ogg files.</summary>
        private static (string output, string folder) Run(bool testKeys, bool sounds, params string[] args)
        {
            string folder = Path.Combine(Path.GetTempPath(), "lanrorex-i9-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            string bin = AppContext.BaseDirectory;
            if (!sounds)
            {
                bin = Path.Combine(folder, "plugin");
                Directory.CreateDirectory(bin);
                foreach (string f in Directory.GetFiles(AppContext.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith(".json")))
                    File.Copy(f, Path.Combine(bin, Path.GetFileName(f)));
            }
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", LanroRex.ModId + ".cfg"),
                $"[Testing]\nSandboxTestKeys = {(testKeys ? "true" : "false")}\n");
            return (Host.ChildExample(folder, bin, args), folder);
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
                Assert.NotEqual("Big Mag", end.Groups[2].Value);
                Assert.Contains($"Test: spawning a dummy ({end.Groups[1].Value} HP)", output);
                Assert.DoesNotContain("note: the tester keys", output);
                Assert.Contains("; 0 errors", output);
                var csv = File.ReadAllLines(Path.Combine(folder, "BepInEx", "LanroRex card list.csv"));
                Assert.Equal("Mod;Card;Rarity;Enabled", csv[0]);
                Assert.Equal(162, csv.Length);
                Assert.Contains("Teltelin;Big Mag;Common;True", csv);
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
                Assert.Contains("[example] 7.02 s: press F11", output);
                Assert.Contains("cards: Big Mag", output.Substring(output.IndexOf("after 21.0 s")));
                Assert.DoesNotContain("Test:", output);
                Assert.Contains("note: the tester keys work only with --sandbox and SandboxTestKeys = true", output);
                Assert.False(File.Exists(Path.Combine(folder, "BepInEx", "LanroRex card list.csv")));
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void AMissingSoundFileIsLoggedAndItsCardStaysSilent()
        {
            var (output, folder) = Run(false, false, "--card", "Achoo!", "--points", "1", "--seed", "3");
            try
            {
                Assert.Equal(23, output.Split('\n').Count(l => l.StartsWith("[Warning:LanroRex] Sound not found: " + Path.Combine(folder, "plugin"))));
                Assert.Contains("Sound not found: " + Path.Combine(folder, "plugin", "Chain lightning PROC.ogg"), output);
                Assert.Contains("Achoo: player 0 sneezes", output);
                Assert.Contains("; 0 errors", output);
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
                UnityEngine.Object.DestroyImmediate(tools);
                if (ToggleCardsMenuHandler.menuOpen) ToggleCardsMenuHandler.Close();
            }
        }

        private static void Press(params KeyCode[] keys)
        {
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
                var spot = me.transform.position + Vector3.right * 6f;
                Press(KeyCode.F10);
                EngineLoop.Run(0.3f);
                var dummy = PlayerManager.instance.players.Single(p => p != me);
                Assert.Equal((100000f, me.teamID + 1, true), (dummy.data.maxHealth, dummy.teamID, dummy.data.GetAdditionalData().isAIMinion));
                Assert.True(Vector3.Distance(spot, dummy.transform.position) < 0.1f);
                Assert.Null(dummy.GetComponent<PlayerAIBot>());
                // Sized as a 100-HP body, like the player.
                Assert.Equal(me.transform.localScale.x, dummy.transform.localScale.x, 3);
                Assert.DoesNotContain(dummy.data, PlayerAssigner.instance.players);

                Press(KeyCode.LeftShift, KeyCode.F10);
                EngineLoop.Run(0.3f);
                Assert.Contains(PlayerManager.instance.players, p => p != me && p != dummy && p.data.maxHealth == me.data.maxHealth);

                int before = PlayerManager.instance.players.Count;
                Press(KeyCode.F11);
                EngineLoop.Step();
                var bot = PlayerManager.instance.players.Last();
                Assert.Equal(before + 1, PlayerManager.instance.players.Count);
                Assert.Equal(me.teamID + 1, bot.teamID);
                Assert.NotNull(bot.GetComponent<PlayerAIBot>());

                Press(KeyCode.F8);
                Assert.Single(UnityEngine.Object.FindObjectsOfType<Darkness>());
                Press(KeyCode.F9);
                EngineLoop.Step();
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
                Press(KeyCode.F10);
                EngineLoop.Step();
                Assert.Single(PlayerManager.instance.players);
                ToggleCardsMenuHandler.cardObjs.Single(o => o.Key.name == BigMag.Card.name).Value();
                Assert.Contains(me.data.currentCards, c => c.cardName == "Big Mag");
                Assert.Contains($"[Info   :LanroRex] Test: giving Big Mag to player {me.playerID} (card menu)", Host.Log);
                Press(KeyCode.F1);
                Assert.False(ToggleCardsMenuHandler.menuOpen);
            });
        }

        [Fact]
        public void F2PlaysAPickOfThisPacksCardsThenThePickEndMergeWithTheSecretIngredient()
        {
            var me = Host.Fresh(bots: 1, sandbox: true)[0];
            WithTools(() =>
            {
                Host.Give(me, "Flashbang");
                Host.Give(me, "Secret Ingredient");
                // The hand may hold any card of the pool: here one of another pack as well.
                var other = UnityEngine.Object.Instantiate(BigMag.Card.gameObject);
                UnityEngine.Object.DestroyImmediate(other.GetComponent<ChaosCard>());
                other.name = "Not ours";
                var pool = CardChoice.instance.cards;
                CardChoice.instance.cards = pool.Append(other.GetComponent<CardInfo>()).ToArray();
                var dealt = new List<ChaosCard>();
                var hold = CardChoice.Chooser;
                CardChoice.Chooser = (choice, hand) => { dealt.AddRange(hand.Select(c => c.GetComponent<ChaosCard>())); return 0; };
                try
                {
                    Press(KeyCode.F2);
                    EngineLoop.Run(1.5f);
                }
                finally
                {
                    CardChoice.Chooser = hold;
                    CardChoice.instance.cards = pool;
                }
                Assert.NotEmpty(dealt);
                Assert.All(dealt, c => Assert.NotNull(c));
                Assert.Contains(me.data.currentCards, c => c == ClusterBang.Card);
                Assert.DoesNotContain(me.data.currentCards, c => c == SecretIngredient.Card || c == Flashbang.Card);
            });
        }

        [Fact]
        public void TheKeysDoNothingOutsideTheSandboxOrWhileTheConsoleIsTyping()
        {
            foreach (bool sandbox in new[] { false, true })
            {
                var me = Host.Fresh(bots: 1, sandbox: sandbox)[0];
                WithTools(() =>
                {
                    Host.Give(me, "Big Mag");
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
                    Assert.Single(me.data.currentCards);
                });
            }
        }

        [Fact]
        public void TheCardListIsWrittenTwentySecondsAfterTheToolsStart()
        {
            Host.Fresh(bots: 0);
            string path = Path.Combine(BepInEx.Paths.BepInExRootPath, "LanroRex card list.csv");
            File.Delete(path);
            WithTools(() =>
            {
                EngineLoop.Run(19.9f);
                Assert.False(File.Exists(path));
                EngineLoop.Run(0.2f);
                Assert.Equal(162, File.ReadAllLines(path).Length);
            });
            File.Delete(path);
        }

        [Fact]
        public void WithoutMapSyncFixTheWaitForTheHostShowsNothingAndChaosEnginesExtraPickGoesAhead()
        {
            var players = Host.Fresh();
            Host.Give(players[0], "Chaos Engine");
            Unbound.ShownPopups.Clear();
            int errors = EngineLoop.ErrorCount;
            GameSetup.StartGame();
            for (int i = 0; i < 500 && !Unbound.ShownPopups.Any(m => m.Contains("gets an extra pick!")); i++) EngineLoop.Step();
            Assert.Contains(Unbound.ShownPopups, m => m.Contains("Chaos Engine: ") && m.Contains("gets an extra pick!"));
            Assert.DoesNotContain(Host.Log, l => l.Contains("for the host"));
            Assert.Equal(errors, EngineLoop.ErrorCount);
        }
    }
}
