// The example: loads the plug-in as BepInEx does and plays a game with bot players on the stand-ins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnboundLib.Utils;
using UnityEngine;

namespace LanroRex.Example
{
    /// <summary>
    /// `dotnet run --project example -- [options]`: starts the plug-in once per process, then per run loads
    /// a fresh scene, adds bot players, gives them cards through the game's pick path and plays frame by frame,
    /// printing each player's state after every point.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Every frame the example steps is this many unscaled seconds long, both for Load's first
        /// frame and for each loop turn in Play.
        /// </summary>
        private const float Dt = 0.02f;
        /// <summary>
        /// Upper bound on game time measured from the start of play, so a game whose end conditions
        /// are never met still stops; at 0.02 s frames and a time scale of 1 that is 45000 frames.
        /// </summary>
        private const float TimeLimit = 900f;
        private const string Usage = "options: --players N, --card [P:]NAME, --points N, --rounds N, --sandbox, --seconds S, --seed N, --key [Shift+]KEY@S";

        /// <summary>
        /// Set by the first Load, so Chainloader.Start runs once per process however many times Run
        /// is called.
        /// </summary>
        private static bool _loaded;

        public static int Main(string[] args) => Run(args, Console.Out);

        /// <summary>One run with these options; the plug-in's log, the pop-ups, world texts and states go to output.</summary>
        public static int Run(string[] args, TextWriter output)
        {
            // The handler copies every logged line into output; it is attached only for a writer
            // other than Console.Out and always detached in finally, so a later Run with another
            // writer gets no stale copies.
            Action<string> echo = line => output.WriteLine(line);
            if (output != Console.Out) ManualLogSource.LineWritten += echo;
            try { return Play(args, output); }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine("example: " + e.Message);
                return 2;
            }
            finally { ManualLogSource.LineWritten -= echo; }
        }

        private static int Play(string[] args, TextWriter output)
        {
            // Zero for points or rounds means no limit on them, and a seed of -1 means
            // Random.InitState is never called.
            int players = 2, points = 0, rounds = 0, seed = -1;
            float seconds = 10f;
            bool sandbox = false;
            var cards = new List<(int player, string name)>();
            var keys = new List<(float at, KeyCode key, bool shift)>();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                // Value advances i past the option's argument, so the for loop does not read it
                // again as an option; an option given last with nothing after it throws.
                string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(a + " needs a value; " + Usage);
                switch (a)
                {
                    case "--players": players = Number(a, Value(), 1, 16); break;
                    case "--points": points = Number(a, Value(), 1, 1000); break;
                    case "--rounds": rounds = Number(a, Value(), 1, 1000); break;
                    case "--seed": seed = Number(a, Value(), 0, int.MaxValue); break;
                    case "--sandbox": sandbox = true; break;
                    // Seconds go through the integer parser too, so only whole values from 1 to
                    // 3600 are accepted.
                    case "--seconds": seconds = Number(a, Value(), 1, 3600); break;
                    case "--card":
                        string c = Value();
                        int colon = c.IndexOf(':');
                        // "1:Dash" gives player 1 the card "Dash"; a colon at index 0 or a prefix
                        // that is not an integer keeps the whole text as the name for player 0, so
                        // ":Dash" looks for a card named ":Dash", and "-1:Dash" parses as player
                        // -1, which the check after the loop rejects.
                        cards.Add(colon > 0 && int.TryParse(c.Substring(0, colon), out int p) ? (p, c.Substring(colon + 1).Trim()) : (0, c.Trim()));
                        break;
                    case "--key":
                        string k = Value(), name = k.Split('@')[0];
                        bool shift = name.StartsWith("Shift+", StringComparison.OrdinalIgnoreCase);
                        if (shift) name = name.Substring(6);
                        if (k.Split('@').Length != 2 || !Enum.TryParse(name, true, out KeyCode key) || int.TryParse(name, out _)
                            || !float.TryParse(k.Split('@')[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float at) || at < 0f)
                            throw new ArgumentException($"bad key '{k}' (expected e.g. F10@2 or Shift+F10@2)");
                        keys.Add((at, key, shift));
                        break;
                    default: throw new ArgumentException($"unknown option '{a}'; " + Usage);
                }
            }
            // Only the first card with a player outside 0..players-1 is reported; FirstOrDefault
            // yields a tuple with a null name when every card is fine, and the null check tells
            // that apart from a real match.
            if (cards.FirstOrDefault(c => c.player < 0 || c.player >= players) is var (bad, badName) && badName != null)
                throw new ArgumentException($"no player {bad} for card '{badName}' (players 0..{players - 1})");

            Load();
            List<CardInfo> built = BuiltCards();
            // Counts built cards whose CardManager entry exists but is disabled.
            int hidden = built.Count(c => CardManager.cards.TryGetValue(c.name, out Card r) && !r.enabled);
            output.WriteLine($"[example] {LanroRex.ModName} {LanroRex.Version} loaded from {LanroRex.Instance.Info.Location}: {built.Count} cards built ({hidden} hidden)");
            // Errors raised while loading and building cards are taken as the baseline, so the
            // final summary counts only errors from this point on.
            int errors = EngineLoop.ErrorCount;
            // Keys are still pressed after this note is printed; it only warns that the plug-in's
            // tester will not react to them.
            if (keys.Count > 0 && (!sandbox || LanroRex.Instance.GetComponent<TestTools>() == null))
                output.WriteLine($"[example] note: the tester keys work only with --sandbox and SandboxTestKeys = true in {LanroRex.Instance.Config.ConfigFilePath}");
            // Cards are looked up before the scene is built, so an unknown name ends the run with
            // exit code 2 before any bot is added.
            var given = cards.Select(c => (c.player, card: Find(built, c.name))).ToList();

            GameSetup.Scene(sandbox);
            // The seed is applied after the scene is set up, so adding the bots and the play that
            // follows draw from it.
            if (seed >= 0) UnityEngine.Random.InitState(seed);
            // Bot t is stored at index t, which is the index the --card player numbers refer to.
            List<Player> bots = Enumerable.Range(0, players).Select(t => GameSetup.AddBot(t)).ToList();
            foreach (var (p, card) in given)
            {
                output.WriteLine($"[example] player {p} picks {card.cardName}");
                GameSetup.Give(bots[p], card);
            }
            State(output, bots, "at the start");
            int pointsDone = 0, roundsDone = 0;
            float start = Time.time;
            // Prints the state after each point with each distinct team's score, listing a team
            // once however many bots it has.
            Action pointEnded = () => { pointsDone++; State(output, bots, $"after point {pointsDone}: won by team {string.Join(" and ", GM_ArmsRace.instance.pointWinners)}; "
                + string.Join(", ", bots.Select(b => b.teamID).Distinct().Select(t => $"team {t} {GM_ArmsRace.instance.GetScore(t).points} points {GM_ArmsRace.instance.GetScore(t).rounds} rounds"))); };
            Action roundEnded = () => output.WriteLine($"[example] round {++roundsDone} won by team {string.Join(" and ", GM_ArmsRace.instance.roundWinners)}");
            GameSetup.PointEnded += pointEnded;
            GameSetup.RoundEnded += roundEnded;
            try
            {
                // In sandbox mode no game is started and the loop ends only by elapsed time;
                // otherwise it ends on game over or the points or rounds limits.
                if (!sandbox) GameSetup.StartGame();
                var shown = new Dictionary<TextMesh, string>();
                var held = new List<KeyCode>();
                // Taken again after StartGame so that key times and the time limit count from the
                // first played frame.
                start = Time.time;
                int nextKey = 0;
                // Sorting lets nextKey walk the presses in time order, so a press is never skipped
                // because a later one sat before it.
                keys.Sort((x, y) => x.at.CompareTo(y.at));
                while (true)
                {
                    float t = Time.time - start;
                    // For example --points 3 stops after the third point even if the game would go
                    // on, and with neither limit set the loop runs until GameOver.
                    if (sandbox ? t >= seconds : GameSetup.GameOver || points > 0 && pointsDone >= points || rounds > 0 && roundsDone >= rounds) break;
                    if (t >= TimeLimit)
                    {
                        output.WriteLine($"[example] stopped after {TimeLimit} s of game time");
                        break;
                    }
                    // Each press lasts one frame: keys pressed last turn are released before this
                    // turn's presses, so a key due at 2 s is held through the first step whose t
                    // is at least 2 and released before the next one.
                    held.ForEach(Input.Release);
                    held.Clear();
                    for (; nextKey < keys.Count && keys[nextKey].at <= t; nextKey++)
                    {
                        output.WriteLine($"[example] {t:0.00} s: press {(keys[nextKey].shift ? "Shift+" : "")}{keys[nextKey].key}");
                        // Left Shift goes into the list before the key itself, so both are down in
                        // the same frame.
                        if (keys[nextKey].shift) held.Add(KeyCode.LeftShift);
                        held.Add(keys[nextKey].key);
                    }
                    held.ForEach(Input.Press);
                    EngineLoop.Step(Dt);
                    // Only non-empty texts that are new or changed since their last print are
                    // written, so a text that stays the same appears once.
                    foreach (TextMesh text in UnityEngine.Object.FindObjectsOfType<TextMesh>())
                        if (!string.IsNullOrEmpty(text.text) && (!shown.TryGetValue(text, out string was) || was != text.text))
                            output.WriteLine($"[Text] {text.gameObject.name}: {shown[text] = text.text}");
                }
                // Releases whatever the final turn pressed, since the loop exits before its next
                // release.
                held.ForEach(Input.Release);
            }
            finally
            {
                // The handlers are detached even when play throws, so a later Run does not print
                // into this run's output or count into its totals.
                GameSetup.PointEnded -= pointEnded;
                GameSetup.RoundEnded -= roundEnded;
            }
            // A final state is printed only when the point handler printed none, or when the
            // sandbox run ended by time.
            if (sandbox || pointsDone == 0) State(output, bots, $"after {Time.time - start:0.0} s");
            output.WriteLine($"[example] {pointsDone} points, {roundsDone} rounds{(GameSetup.GameOver ? ", game over" : "")}; {EngineLoop.ErrorCount - errors} errors");
            return 0;
        }

        /// <summary>BepInEx's part, once per process: start the plug-ins, then one frame so Start runs.</summary>
        public static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            Chainloader.Start(typeof(LanroRex).Assembly);
            EngineLoop.Step(Dt);
        }

        /// <summary>
        /// Keeps every card whose CardInfo carries a ChaosCard component, disabled ones included.
        /// </summary>
        private static List<CardInfo> BuiltCards() => CardManager.cards.Values.Select(c => c.cardInfo)
            .Where(c => c != null && c.GetComponent<ChaosCard>() != null).ToList();

        /// <summary>
        /// A name matches either the card's display name or the type name of its ChaosCard
        /// component, ignoring case; the first match in CardManager order wins.
        /// </summary>
        private static CardInfo Find(List<CardInfo> built, string name) =>
            built.FirstOrDefault(c => string.Equals(c.cardName, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.GetComponent<ChaosCard>().GetType().Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"unknown card '{name}'");

        /// <summary>
        /// Both bounds are inclusive, so --players 16 passes and --players 17 or 2.5 throws.
        /// </summary>
        private static int Number(string option, string value, int min, int max) =>
            int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n >= min && n <= max
                ? n : throw new ArgumentException($"{option} needs a whole number from {min} to {max}, not '{value}'");

        /// <summary>Each player's health, cards, the stats cards change, stun/silence and the plug-in's components.</summary>
        private static void State(TextWriter output, List<Player> players, string when)
        {
            output.WriteLine($"[example] --- {when}");
            foreach (Player p in players.Where(p => p != null))
            {
                CharacterData d = p.data;
                Gun g = d.weaponHandler.gun;
                // The ammo component may be absent or inactive; then ammo and reload print as "?".
                GunAmmo a = g.GetComponentInChildren<GunAmmo>(true);
                Block b = d.block;
                CharacterStatModifiers s = d.stats;
                // Formats with at most two decimals: 1.5 gives "1.5", 2.0 gives "2" and 0.333
                // gives "0.33".
                string F(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);
                output.WriteLine($"  player {p.playerID} (team {p.teamID}){(d.dead ? " dead" : "")}: health {F(d.health)}/{F(d.maxHealth)}"
                    + $"{(d.isStunned ? ", stunned" : "")}{(d.isSilenced ? ", silenced" : "")}; cards: {(d.currentCards.Count == 0 ? "none" : string.Join(", ", d.currentCards.Select(c => c.cardName)))}");
                output.WriteLine($"    gun: damage {F(g.damage)} x{F(g.bulletDamageMultiplier)}, attack speed {F(g.attackSpeed)}, projectiles {g.numberOfProjectiles}, bullet speed {F(g.projectileSpeed)}"
                    + $", ammo {(a != null ? a.maxAmmo.ToString() : "?")}, reload {(a != null ? F(a.ReloadTime()) : "?")} s");
                output.WriteLine($"    block: cooldown {F(b.Cooldown())} s, additional {b.additionalBlocks}; move speed {F(s.movementSpeed)}, jumps {d.jumps}, size {F(s.sizeMultiplier)}"
                    + $", regeneration {F(d.healthHandler.regeneration)}, lifesteal {F(s.lifeSteal)}, revives {s.remainingRespawns}/{s.respawns}");
                // Lists the components from the plug-in's own assembly on the player and its
                // children, inactive ones included; two of one type print as "Name x2".
                var mine = p.GetComponentsInChildren<MonoBehaviour>(true).Where(m => m.GetType().Assembly == typeof(LanroRex).Assembly)
                    .GroupBy(m => m.GetType().Name).Select(m => m.Count() > 1 ? $"{m.Key} x{m.Count()}" : m.Key).ToList();
                output.WriteLine($"    plug-in components: {(mine.Count == 0 ? "none" : string.Join(", ", mine))}");
            }
        }
    }
}
