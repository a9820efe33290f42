// Stand-in for UnboundLib.GameModes: game-mode hooks, the current mode's handler, scores and settings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;

namespace UnboundLib.GameModes
{
    /// <summary>The hook names; the game mode triggers them by these names.</summary>
    public static class GameModeHooks
    {
        public const string HookGameStart = "GameStart";
        public const string HookGameEnd = "GameEnd";
        public const string HookRoundStart = "RoundStart";
        public const string HookRoundEnd = "RoundEnd";
        public const string HookPointStart = "PointStart";
        public const string HookPointEnd = "PointEnd";
        public const string HookBattleStart = "BattleStart";
        public const string HookPickStart = "PickStart";
        public const string HookPickEnd = "PickEnd";
        public const string HookPlayerPickStart = "PlayerPickStart";
        public const string HookPlayerPickEnd = "PlayerPickEnd";
    }

    /// <summary>Hooks per name, run in the order added, each awaited before the next.</summary>
    public static class GameModeManager
    {
        private static readonly Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>> Hooks =
            new Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>>(StringComparer.OrdinalIgnoreCase);
        private static readonly ManualLogSource Log = new ManualLogSource("Unbound");

        private static GameModeHandler _handler;
        private static readonly SandboxHandler Sandbox = new SandboxHandler();

        /// <summary>The handler of the versus mode in the scene (GM_ArmsRace), the sandbox's while its map is active (GM_Test), else null.</summary>
        public static IGameModeHandler CurrentHandler
        {
            get
            {
                if (GM_ArmsRace.instance == null) return GM_Test.instance != null && GM_Test.instance.gameObject.activeInHierarchy ? Sandbox : null;
                if (_handler == null || _handler.GameMode != GM_ArmsRace.instance) _handler = new GameModeHandler(GM_ArmsRace.instance);
                return _handler;
            }
        }

        public static void AddHook(string key, Func<IGameModeHandler, IEnumerator> action)
        {
            if (!Hooks.TryGetValue(key, out var list)) Hooks[key] = list = new List<Func<IGameModeHandler, IEnumerator>>();
            list.Add(action);
        }

        /// <summary>Runs every hook of that name in turn (a coroutine: yield it). A hook that throws is logged and skipped.</summary>
        public static IEnumerator TriggerHook(string key)
        {
            if (!Hooks.TryGetValue(key, out var list)) yield break;
            foreach (var hook in list.ToList())
            {
                IEnumerator run;
                try { run = hook(CurrentHandler); }
                catch (Exception e) { Log.LogError($"Hook {key} failed: {e}"); continue; }
                while (run != null)
                {
                    object step;
                    try
                    {
                        if (!run.MoveNext()) break;
                        step = run.Current;
                    }
                    catch (Exception e) { Log.LogError($"Hook {key} failed: {e}"); break; }
                    yield return step;
                }
            }
        }
    }

    /// <summary>What the hooks see of the running game mode.</summary>
    public interface IGameModeHandler
    {
        GameSettings Settings { get; }

        TeamScore GetTeamScore(int teamID);

        void SetTeamScore(int teamID, TeamScore score);

        int[] GetPointWinners();
    }

    /// <summary>The versus mode's handler: its team scores, last point's winners and settings (a copy; set them on the mode).</summary>
    public class GameModeHandler : IGameModeHandler
    {
        public readonly GM_ArmsRace GameMode;

        public GameModeHandler(GM_ArmsRace gameMode) => GameMode = gameMode;

        public GameSettings Settings => new GameSettings
        {
            ["pointsToWinRound"] = GameMode.pointsToWinRound,
            ["roundsToWinGame"] = GameMode.roundsToWinGame,
        };

        public TeamScore GetTeamScore(int teamID)
        {
            var (points, rounds) = GameMode.GetScore(teamID);
            return new TeamScore(points, rounds);
        }

        public void SetTeamScore(int teamID, TeamScore score) => GameMode.SetScore(teamID, score.points, score.rounds);

        public int[] GetPointWinners() => GameMode.pointWinners.ToArray();
    }

    /// <summary>The sandbox's handler: no score settings, every team at 0, no point winners; a score set is dropped.</summary>
    internal class SandboxHandler : IGameModeHandler
    {
        public GameSettings Settings => new GameSettings();

        public TeamScore GetTeamScore(int teamID) => new TeamScore(0, 0);

        public void SetTeamScore(int teamID, TeamScore score)
        {
        }

        public int[] GetPointWinners() => new int[0];
    }

    /// <summary>A game mode's settings by name ("pointsToWinRound", "roundsToWinGame").</summary>
    public class GameSettings : Dictionary<string, object>
    {
    }

    /// <summary>A team's points in the current round and rounds won.</summary>
    public struct TeamScore
    {
        public readonly int points;
        public readonly int rounds;

        public TeamScore(int points, int rounds)
        {
            this.points = points;
            this.rounds = rounds;
        }
    }
}
