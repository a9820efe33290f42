using System.Collections.Generic;
using System.IO;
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
        /// <summary>A fresh scene (versus or sandbox) with the plug-in loaded and the given number of bot players.</summary>
        public static List<Player> Fresh(int bots = 2, bool sandbox = false)
        {
            Program.Load();
            GameSetup.Scene(sandbox);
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

        /// <summary>The player's magazine.</summary>
        public static GunAmmo Ammo(Player player) => player.data.weaponHandler.gun.GetComponentInChildren<GunAmmo>();

        /// <summary>Runs the example's entry and returns its exit code and output.</summary>
        public static (int code, string output) Example(params string[] args)
        {
            var output = new StringWriter();
            int code = Program.Run(args, output);
            return (code, output.ToString());
        }
    }
}
