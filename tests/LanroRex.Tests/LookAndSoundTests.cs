/*
 * Drives the host through card display, picking, fights and a child process, then reads back what
 * was drawn, played or logged. Pack collects the plug-in's cards, Show spawns one and Face reads
 * its name, effect and stat rows, so each test can compare the screen against the CardInfo fields.
 * Language writes the config entry that switches between English and French. Every test that
 * changes it sets EN again in finally, so later tests start in English.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanroRex.Cards;
using TMPro;
using UnboundLib;
using UnboundLib.Utils;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LanroRex.Tests
{
    /// <summary>French text and the FR toggle, sounds, card art, the card bar highlight and the wait for the host.</summary>
    public class LookAndSoundTests
    {
        /// <summary>
        /// Order follows CardManager.cards.Values, and tests Zip or IndexOf this list against the
        /// cards they spawned from it, so both must be built from the same call.
        /// </summary>
        private static List<CardInfo> Pack() => CardManager.cards.Values.Select(c => c.cardInfo)
            .Where(c => c != null && c.GetComponent<ChaosCard>() != null).ToList();

        /// <summary>The General/Language setting as the player sets it (the entry is bound once; Bind hands it back).</summary>
        private static void Language(string value) => LanroRex.Instance.Config.Bind("General", "Language", "EN").Value = value;

        /// <summary>Shows a card as the game does (spawned and drawn on its first frame).</summary>
        private static GameObject Show(CardInfo card, float x = 0f) =>
            CardChoice.instance.Spawn(card.gameObject, new Vector3(x, 500f, 0f), Quaternion.identity);

        /// <summary>
        /// The grid rows come back flattened, so a stat's name and its amount sit next to each
        /// other; the English check builds the same interleaving from cardStats.
        /// </summary>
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
                // Each card gets its own x offset (i * 10) so the spawned cards don't share one
                // spot, and a single Step then draws them all.
                var shown = pack.Select((c, i) => Show(c, i * 10f)).ToList();
                EngineLoop.Step();
                var fr = shown.Select(Face).ToList();
                // Every description is French; titles the same in both languages (Ninja, Uzi...) stay.
                Assert.All(pack.Zip(fr), p => Assert.NotEqual(p.First.cardDestription, p.Second.effect));
                // Names are compared upper-cased because that is how the displayer shows them; 140
                // of 161 leaves room for titles that read the same in French.
                Assert.True(pack.Zip(fr).Count(p => p.First.cardName.ToUpper() != p.Second.name) >= 140);
                var achoo = fr[pack.IndexOf(Achoo.Card)];
                Assert.Equal("ATCHOUM!", achoo.name);
                Assert.Contains("PV", achoo.rows);
                Assert.Contains("Recharge blocage", achoo.rows);

                // Back to EN: cards drawn now show the game's own text.
                Language("EN");
                shown = pack.Select((c, i) => Show(c, i * 10f)).ToList();
                EngineLoop.Step();
                // A card with stat rows (A, +1) and (B, -2) must show exactly "A|+1|B|-2", along
                // with its upper-cased name and its unchanged description.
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
                // Pressing shield is what the test expects to set off the sneeze, and 0.3 s gives
                // its world text time to appear.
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
            // The old chooser is kept for finally; the test relies on this one leaving the hand
            // spawned through the steps that follow.
            CardChoice.Chooser = (choice, hand) => -1;
            try
            {
                // Not picking: no toggle is drawn, so a click finds nothing.
                GUI.ClickNext = " FR";
                EngineLoop.Step();
                Assert.False(Loc.French);
                // Cleared so the unanswered click does not carry into the next frame.
                GUI.ClickNext = null;

                CardChoice.instance.StartCoroutine(CardChoice.instance.DoPick(1, 0, PickerType.Player));
                EngineLoop.Run(0.1f);
                var hand = CardChoice.instance.spawnedCards.Where(c => c.GetComponent<ChaosCard>() != null).ToList();
                Assert.NotEmpty(hand);
                var english = hand.Select(c => Face(c).effect).ToList();
                // The label has to match the toggle's text exactly, leading space included.
                GUI.ClickNext = " FR";
                EngineLoop.Step();
                Assert.True(Loc.French);
                // The toggle persists the choice to the config file on disk, not only in memory.
                Assert.Contains("Language = FR", File.ReadAllText(LanroRex.Instance.Config.ConfigFilePath));
                // Cards already in the hand are re-lettered in place; the second click must bring
                // back exactly the English texts recorded before.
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
            // Reflection reads every AudioClip property on Sounds, so a single clip that failed to
            // load fails the length check.
            var clips = typeof(Sounds).GetProperties().Where(p => p.PropertyType == typeof(AudioClip)).Select(p => (AudioClip)p.GetValue(null)).ToList();
            Assert.Equal(23, clips.Count);
            Assert.All(clips, c => Assert.True(c != null && c.length > 0f));
            Assert.Contains(clips, c => c.name == "Chain lightning PROC");
            Host.Give(players[0], "Achoo!");
            players[0].data.input.shieldWasPressed = true;
            EngineLoop.Run(0.1f);
            // A spatialBlend of 0 makes the source fully 2D, so it sounds the same wherever the
            // player stands.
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
            // The game's shot counter is read before the fight; when a clip replaces the sound
            // this counter must not move, and without one it must.
            int gameShots = gun.soundGun.shotsPlayed;
            var heard = new HashSet<string>();
            // Every source's clip name is collected on each of 150 steps, because a short clip can
            // start and stop between two checks.
            for (int i = 0; i < 150; i++)
            {
                EngineLoop.Step();
                foreach (var s in UnityEngine.Object.FindObjectsOfType<AudioSource>()) heard.Add(s.clip.name);
            }
            // Without a recent shot the sound checks would prove nothing.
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
            // Freezing scaled time means any change in the art must come from unscaled time;
            // finally restores 1 so other tests are not frozen.
            Time.timeScale = 0f;
            try
            {
                var arts = shown.Select(c => c.GetComponentInChildren<CardArtAnimation>()).ToList();
                Assert.All(arts, a => Assert.NotNull(a));
                // The fingerprint covers anchors, size, rotation, colour and enabled state of
                // every Image, inactive ones included; any two differing samples out of 100 count
                // as movement.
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
            // Building every card's art must not have logged a failed lookup.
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
                // Only frames with the combo card hovered are summed, which should add up to about
                // 3.5 s of unscaled time.
                shown += Time.unscaledDeltaTime;
            }
            Assert.InRange(shown, 3.45f, 3.55f);
            // Once the time is up, the card is taken off the bar again.
            Assert.Null(bar.GetComponentInChildren<CardInfo>());
        }

        [Fact]
        public void AMissingSoundFileIsLoggedAndItsCardStaysSilent()
        {
            // The plug-in and the example run from a copy of the build that has no .ogg files.
            string folder = Directory.CreateTempSubdirectory("lanrorex-sounds-").FullName, bin = Path.Combine(folder, "plugin");
            Directory.CreateDirectory(bin);
            // Only .dll and .json files are copied, so the copy has none of the sound files.
            foreach (string f in Directory.GetFiles(AppContext.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith(".json")))
                File.Copy(f, Path.Combine(bin, Path.GetFileName(f)));
            try
            {
                string output = Host.ChildExample(folder, bin, "--card", "Achoo!", "--points", "1", "--seed", "3");
                // Exactly one warning per sound, 23 in all, each pointing into the copy's plugin
                // folder.
                Assert.Equal(23, output.Split('\n').Count(l => l.StartsWith("[Warning:LanroRex] Sound not found: " + Path.Combine(folder, "plugin"))));
                Assert.Contains("Sound not found: " + Path.Combine(folder, "plugin", "Chain lightning PROC.ogg"), output);
                // The card still acts without its sound, and the run reports no errors.
                Assert.Contains("Achoo: player 0 sneezes", output);
                Assert.Contains("; 0 errors", output);
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void WithoutMapSyncFixTheWaitForTheHostShowsNothingAndChaosEnginesExtraPickGoesAhead()
        {
            var players = Host.Fresh();
            Host.Give(players[0], "Chaos Engine");
            Unbound.ShownPopups.Clear();
            int errors = EngineLoop.ErrorCount;
            GameSetup.StartGame();
            // Steps until the extra-pick pop-up appears, giving up after 500 frames.
            for (int i = 0; i < 500 && !Unbound.ShownPopups.Any(m => m.Contains("gets an extra pick!")); i++) EngineLoop.Step();
            Assert.Contains(Unbound.ShownPopups, m => m.Contains("Chaos Engine: ") && m.Contains("gets an extra pick!"));
            // Nothing is logged about waiting for the host, and the error count stays where it was
            // before the game started.
            Assert.DoesNotContain(Host.Log, l => l.Contains("for the host"));
            Assert.Equal(errors, EngineLoop.ErrorCount);
        }
    }
}
