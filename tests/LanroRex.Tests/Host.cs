using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using LanroRex.Example;
using UnityEngine;
using Xunit;

// The engine, Harmony and the plug-in are process-wide: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanroRex.Tests
{
    /// <summary>The plug-in loaded once per process as the example loads it; each test plays in a fresh scene.</summary>
    internal static class Host
    {
        /// <summary>The log lines written since the last fresh scene.</summary>
        public static readonly List<string> Log = new List<string>();

        static Host() => ManualLogSource.LineWritten += Log.Add;

        /// <summary>A fresh scene (versus or sandbox) with the plug-in loaded and the given number of bot players.</summary>
        public static List<Player> Fresh(int bots = 2, bool sandbox = false)
        {
            Program.Load();
            GameSetup.Scene(sandbox);
            Log.Clear();
            // A fresh game: the chain-CC tracks (kept by player id) start empty, as at a game start.
            Effects.ChainCC.OnGameStart(null).MoveNext();
            Random.InitState(7);
            var players = new List<Player>();
            for (int i = 0; i < bots; i++) players.Add(GameSetup.AddBot(i));
            return players;
        }

        /// <summary>Gives a card by title (that many copies) through the game's pick path.</summary>
        public static void Give(Player player, string title, int copies = 1)
        {
            for (int i = 0; i < copies; i++) GameSetup.Give(player, GameSetup.FindCard(title));
        }

        /// <summary>Runs the point-start hooks as a point start does.</summary>
        public static void NewPoint() => LanroRex.Instance.StartCoroutine(UnboundLib.GameModes.GameModeManager.TriggerHook(UnboundLib.GameModes.GameModeHooks.HookPointStart));

        /// <summary>Starts the game (each player picks as GameSetup.Wanted says) and returns once its first fight is on.</summary>
        public static void FirstFight()
        {
            GameSetup.StartGame();
            UntilFight();
        }

        /// <summary>Player 1 dies by player 0's hand, ending the point; returns once the next fight is on.</summary>
        public static void NextFight(List<Player> players)
        {
            players[1].data.healthHandler.CallTakeDamage(Vector2.up * 1e6f, players[1].transform.position, null, players[0]);
            for (int i = 0; i < 3000 && GM_ArmsRace.instance.battleOngoing; i++) EngineLoop.Step();
            UntilFight();
        }

        private static void UntilFight()
        {
            for (int i = 0; i < 3000 && !GM_ArmsRace.instance.battleOngoing; i++) EngineLoop.Step();
            Assert.True(GM_ArmsRace.instance.battleOngoing, "no fight started");
        }

        /// <summary>One pull of the trigger (held for one frame); the player's bullets it fired.</summary>
        public static List<ProjectileHit> Shoot(Player player)
        {
            var before = new HashSet<ProjectileHit>(UnityEngine.Object.FindObjectsOfType<ProjectileHit>());
            player.data.input.shootIsPressed = true;
            EngineLoop.Step();
            player.data.input.shootIsPressed = false;
            return UnityEngine.Object.FindObjectsOfType<ProjectileHit>().Where(b => !before.Contains(b) && b.ownPlayer == player).ToList();
        }

        /// <summary>The player's magazine.</summary>
        public static GunAmmo Ammo(Player player) => player.data.weaponHandler.gun.GetComponentInChildren<GunAmmo>();

        /// <summary>Runs the example's entry and returns its exit code and output.</summary>
        public static (int code, string output) Example(params string[] args)
        {
            var output = new StringWriter();
            int code = Program.Run(args, output);
            return (code, output.ToString());
        }

        /// <summary>
        /// The built example as a user runs it, in a child process working in the given folder (its BepInEx
        /// root), from the given copy of the build (null: the tests' own); its output. It must end with 0
        /// and write nothing to stderr.
        /// </summary>
        public static string ChildExample(string folder, string bin, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(bin ?? System.AppContext.BaseDirectory, "example.dll"));
            foreach (string a in args) start.ArgumentList.Add(a);
            using var child = Process.Start(start);
            var errors = child.StandardError.ReadToEndAsync();
            string output = child.StandardOutput.ReadToEnd();
            child.WaitForExit();
            Assert.True(child.ExitCode == 0 && errors.Result == "", output + errors.Result);
            return output;
        }
    }
}
