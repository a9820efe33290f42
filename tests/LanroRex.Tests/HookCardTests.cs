/*
 * Plays pick-phase cards, round and point hook cards, curses and secret combos in a versus scene
 * or a sandbox scene, then checks the results through each player's held cards, gun and health
 * stats, the shared log and Unbound's list of shown pop-ups. A test first builds a scene with
 * Versus, Cursed or Host.Fresh, then gives cards or queues picks, and only then starts play with
 * FirstFight, GameSetup.StartGame or EngineLoop.Run. Time moves only when EngineLoop steps, so the
 * helpers step until a log line, an event count or a state shows up. Pop-ups name players from 1
 * ("Player 1" is players[0]), while log lines use the 0-based ID ("player 0").
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanroRex.Cards;
using LanroRex.Effects;
using UnboundLib;
using UnityEngine;
using Xunit;

namespace LanroRex.Tests
{
    /// <summary>Pick-phase and round/point hook cards, the curses and the secret combos, played in the versus mode.</summary>
    public class HookCardTests : IDisposable
    {
        /// <summary>The log since the test's fresh scene.</summary>
        private readonly List<string> _log = Host.Log;
        /// <summary>
        /// xUnit builds a new instance for each test, so these counts are taken before the test
        /// body runs. ShownPopups and ErrorCount are static and keep growing across tests, which is
        /// why only the difference since construction means anything here.
        /// </summary>
        private readonly int _popups = Unbound.ShownPopups.Count, _errors = EngineLoop.ErrorCount;

        /// <summary>
        /// Runs after each test. A test fails if the engine logged any error while it ran, even
        /// when every one of its own asserts passed.
        /// </summary>
        public void Dispose() => Assert.Equal(_errors, EngineLoop.ErrorCount);

        /// <summary>
        /// Only the pop-ups shown during this test, in order. For example, if 5 pop-ups were shown
        /// before construction and 7 exist now, this returns the last 2.
        /// </summary>
        private List<string> Popups => Unbound.ShownPopups.Skip(_popups).ToList();

        /// <summary>A versus scene with short points (1 s, then the healthiest team wins); every player picks Big Mag unless told otherwise.</summary>
        private static List<Player> Versus(int bots = 2, int points = 1, int rounds = 5, float pointSeconds = 1f)
        {
            // Host.Fresh gives one player per bot. With bots: 3, Strength in Numbers sees two
            // opponents.
            var players = Host.Fresh(bots);
            // These settings go on the mode before the game starts, so they are in force from the
            // first pick phase on.
            GM_ArmsRace.instance.pointsToWinRound = points;
            GM_ArmsRace.instance.roundsToWinGame = rounds;
            GM_ArmsRace.instance.pointTimeLimit = pointSeconds;
            // Twenty Big Mags per player are enough that no queue runs dry during these tests'
            // rounds. Wanted is keyed by playerID, so Picks and Wanted.Remove change one player's
            // queue without touching the others.
            foreach (var p in players) GameSetup.Wanted[p.playerID] = new Queue<string>(Enumerable.Repeat("Big Mag", 20));
            return players;
        }

        /// <summary>The player's next picks, before the Big Mags.</summary>
        private static void Picks(Player player, params string[] titles) =>
            GameSetup.Wanted[player.playerID] = new Queue<string>(titles.Concat(Enumerable.Repeat("Big Mag", 20)));

        /// <summary>
        /// Returns true as soon as the condition holds. If it already holds at the start, no step
        /// is taken.
        /// </summary>
        private static bool StepUntil(Func<bool> done, float seconds = 60f)
        {
            // Counts time as 0.02 per step, so the default limit is 60 / 0.02 = 3000 steps. The
            // limit ends the loop in a test that would otherwise hang.
            for (float t = 0f; t < seconds && !done(); t += 0.02f) EngineLoop.Step();
            // Checks again after the loop so that a condition met on the last step still counts.
            // Callers wrap this in Assert.True.
            return done();
        }

        /// <summary>Starts the game and steps into the first fight (after the first pick phase and its hooks).</summary>
        private static void FirstFight(float into = 0.1f)
        {
            // Host.FirstFight plays through the first pick phase and its hooks. Cards meant to act
            // at pick end must already be given before this call.
            Host.FirstFight();
            // The extra time lets effects that start with the battle, such as Sugar Rush or Coin
            // Flip, log and apply before the asserts run.
            EngineLoop.Run(into);
        }

        /// <summary>
        /// Counts only the copies with this exact name. Skipping null entries keeps a card removed
        /// mid-update from throwing.
        /// </summary>
        private static int Count(Player p, string title) => p.data.currentCards.Count(c => c != null && c.cardName == title);

        /// <summary>
        /// Keeps the held order, so tests that compare whole arrays also check where a merged or
        /// returned card sits, for example after the picked Big Mag.
        /// </summary>
        private static string[] Titles(Player p) => p.data.currentCards.Select(c => c.cardName).ToArray();

        /// <summary>
        /// Null when this player ID has no card bar.
        /// </summary>
        private static CardBar Bar(int id) => CardBarHandler.instance.cardBars.Length > id ? CardBarHandler.instance.cardBars[id] : null;

        // ---- secret combos ----

        [Theory]
        [InlineData("Cluster Bang", "Flashbang", "Concussion Grenade")]
        [InlineData("Zoomies", "Sugar Rush", "Spring Boots", "Momentum")]
        [InlineData("Jackpot", "Coin Flip", "Gambler's Mag", "Russian Roulette")]
        [InlineData("Singularity", "Earthquake", "Gravity Dome")]
        [InlineData("Ancient Turtle", "Troll Regeneration", "Tortoise Shell")]
        [InlineData("Jamais Vu", "Déjà Vu", "Shield-o-matic")]
        [InlineData("Boxer", "Punchy Bullets", "Punching Glove", "Heavyweight")]
        [InlineData("Kingpin", "Hustler", "Hustler", "Hustler")]
        [InlineData("Demolition Expert", "Landmines", "Surprise Delivery", "Hot Potato")]
        [InlineData("David", "Giant Slayer", "Mighty Small")]
        [InlineData("Borrowed Time", "Adrenaline", "Denial of Death")]
        public void ACompletedComboMergesIntoItsHiddenCardAtPickEnd(string result, params string[] ingredients)
        {
            // Each ingredient is given before the game starts, so the combo check at pick end sees
            // the complete set together with the picked Big Mag.
            var players = Versus();
            // A repeated ingredient, such as Kingpin's three Hustlers, is given once per copy, and
            // every one of those copies has to be used up (see the check below).
            foreach (string card in ingredients) Host.Give(players[0], card);
            FirstFight();
            Assert.Equal(1, Count(players[0], result));
            Assert.All(ingredients, i => Assert.Equal(0, Count(players[0], i)));
            // Pop-ups are joined into one string so the text can be found inside any of them. The
            // pop-up says "Player 1" for players[0].
            Assert.Contains($"Player 1 found a secret combo: {result}!", string.Join("\n", Popups));
            // The merged card is the one the card bar shows as hovered, which proves the bar was
            // refreshed after the merge.
            Assert.Equal(result, Bar(0).hovered?.cardName);
        }

        /// <summary>
        /// Cluster Bang lacks one ingredient for player 0, so Secret Ingredient fills the gap.
        /// Zoomies lacks three for player 1, so nothing merges there.
        /// </summary>
        [Fact]
        public void SecretIngredientStandsInForOneMissingIngredientOnly()
        {
            var players = Versus();
            Host.Give(players[0], "Flashbang");
            Host.Give(players[0], "Secret Ingredient");
            Host.Give(players[1], "Sugar Rush");
            Host.Give(players[1], "Secret Ingredient");
            FirstFight();
            // Both Flashbang and Secret Ingredient are used up. Cluster Bang is added after the
            // picked Big Mag.
            Assert.Equal(new[] { "Big Mag", "Cluster Bang" }, Titles(players[0]));
            Assert.Contains(_log, l => l.Contains("Combos: player 0 merges into Cluster Bang (Secret Ingredient)"));
            // Player 1's cards stay as they were, in given order, with the pick appended.
            Assert.Equal(new[] { "Sugar Rush", "Secret Ingredient", "Big Mag" }, Titles(players[1]));
        }

        /// <summary>
        /// Four Troll Regenerations plus Tortoise Shell: the merge uses one Troll, so three remain
        /// beside the single Ancient Turtle.
        /// </summary>
        [Fact]
        public void ExtraCopiesOfAnIngredientStayAfterTheMerge()
        {
            var players = Versus();
            for (int i = 0; i < 4; i++) Host.Give(players[0], "Troll Regeneration");
            Host.Give(players[0], "Tortoise Shell");
            FirstFight();
            Assert.Equal(3, Count(players[0], "Troll Regeneration"));
            Assert.Equal(1, Count(players[0], "Ancient Turtle"));
        }

        /// <summary>
        /// The sandbox has no pick phase, so cards are given at once and three seconds of stepping
        /// is enough for the merge.
        /// </summary>
        [Fact]
        public void InTheSandboxIngredientsMergeAtOnceButWithoutTheSecretIngredient()
        {
            var players = Host.Fresh(sandbox: true);
            Host.Give(players[0], "Flashbang");
            Host.Give(players[0], "Concussion Grenade");
            Host.Give(players[1], "Flashbang");
            Host.Give(players[1], "Secret Ingredient");
            EngineLoop.Run(3f);
            // Player 0 holds no Big Mag here, so the merged card is the only one.
            Assert.Equal(new[] { "Cluster Bang" }, Titles(players[0]));
            // With Flashbang and Secret Ingredient alone, player 1 keeps both cards in the
            // sandbox, unlike in the versus mode.
            Assert.Equal(new[] { "Flashbang", "Secret Ingredient" }, Titles(players[1]));
        }

        // ---- curses ----

        /// <summary>Player 1 holds the cards that make it the target; player 0 takes the curse at the first pick; then into the fight.</summary>
        private static List<Player> Cursed(string curse, params string[] victimCards)
        {
            var players = Versus();
            foreach (string card in victimCards) Host.Give(players[1], card);
            Picks(players[0], curse);
            // Half a second into the fight leaves room for the curse's effect to reach the
            // target's stats.
            FirstFight(0.5f);
            return players;
        }

        [Fact]
        public void CurseOfChainsTakesTheFastestBackToBaseMovementJumpsAndBlocksAndHoldsThroughLaterPicks()
        {
            // Featherweight and Parkour! make player 1 the fastest mover, so player 1 draws the
            // curse.
            var players = Cursed("Curse of Chains", "Featherweight", "Parkour!");
            CharacterData d = players[1].data;
            Assert.Equal(1, Count(players[1], "Curse of Chains"));
            // This card is added after the curse. The tuple below shows the curse still wins over
            // it.
            Host.Give(players[1], "Quick as the Wind");
            // The base values are speed 1, one jump, no extra blocks and a cooldown multiplier of
            // 1.
            Assert.Equal((1f, 1, 0, 1f), (d.stats.movementSpeed, d.jumps, d.block.additionalBlocks, d.block.cdMultiplier));
        }

        [Fact]
        public void CurseOfFamineTakesRegenAndLifestealFromTheBestHealer()
        {
            // Leech makes player 1 the best healer, so player 1 is cursed. Both regen and
            // lifesteal end at 0.
            var players = Cursed("Curse of Famine", "Leech");
            Assert.Equal(1, Count(players[1], "Curse of Famine"));
            Assert.Equal((0f, 0f), (players[1].data.healthHandler.regeneration, players[1].data.stats.lifeSteal));
        }

        [Fact]
        public void CurseOfRustPutsEveryonesFireRateAndBulletSpeedBack()
        {
            // This curse lands on every player. Each one ends with one copy, a 0.3 attack speed, a
            // multiplier of 1 and a bullet speed of 1, whatever cards that player held.
            var players = Cursed("Curse of Rust", "Overclock", "Supersonic Bullets");
            Assert.All(players, p => Assert.Equal((1, 0.3f, 1f, 1f), (Count(p, "Curse of Rust"), p.data.weaponHandler.gun.attackSpeed,
                p.data.weaponHandler.gun.attackSpeedMultiplier, p.data.weaponHandler.gun.projectileSpeed)));
        }

        [Fact]
        public void CurseOfStoneStopsTheMostBouncingBullets()
        {
            // Rubber Gun gives player 1 the most bounces, and the curse sets reflects to 0.
            var players = Cursed("Curse of Stone", "Rubber Gun");
            Assert.Equal(1, Count(players[1], "Curse of Stone"));
            Assert.Equal(0, players[1].data.weaponHandler.gun.reflects);
        }

        [Fact]
        public void CurseOfWeaknessHalvesTheHighestDpsPlayersDamage()
        {
            var players = Versus();
            Host.Give(players[1], "Glass Cannon");
            // The gun object is kept so the same instance can be read after the curse.
            Gun gun = players[1].data.weaponHandler.gun;
            // The damage is the product of base damage and multiplier, read after Glass Cannon and
            // before the curse, so the check below does not depend on how the halving splits
            // between the two.
            float before = gun.damage * gun.bulletDamageMultiplier;
            Picks(players[0], "Curse of Weakness");
            FirstFight(0.5f);
            Assert.Equal(1, Count(players[1], "Curse of Weakness"));
            Assert.Equal(before / 2f, gun.damage * gun.bulletDamageMultiplier, 3);
        }

        [Fact]
        public void CurseOfAgonyDrainsTheBiggestMaxHealthDuringTheFightAndGivesItBackAtPointEnd()
        {
            // A three-second point leaves time to see the drain during the fight before the point
            // ends.
            var players = Versus(pointSeconds: 3f);
            Host.Give(players[1], "Heavyweight");
            // The full max health is read with Heavyweight applied but before any curse.
            float full = players[1].data.maxHealth;
            Picks(players[0], "Curse of Agony");
            bool ended = false;
            Action onEnd = () => ended = true;
            // PointEnded is a static event. The finally block unsubscribes so this handler does
            // not fire in later tests.
            GameSetup.PointEnded += onEnd;
            try
            {
                // StartGame is used instead of FirstFight because the drain is checked while the
                // fight runs.
                GameSetup.StartGame();
                // 153.6 + 6.4 = 160, so the line expects a full max health of 160 with
                // Heavyweight, and 6.4 is 4 % of it.
                Assert.True(StepUntil(() => _log.Any(l => l.Contains("Curse of Agony: player 1 -6.4 max HP, now 153.6"))));
                Assert.Equal(full - 6.4f, players[1].data.maxHealth, 2);
                // Waits for the end of the point, since the curse gives the drained health back at
                // point end.
                Assert.True(StepUntil(() => ended));
            }
            finally { GameSetup.PointEnded -= onEnd; }
            Assert.Equal(full, players[1].data.maxHealth, 2);
        }

        [Fact]
        public void CurseOfSilenceMutesTheBlockEffectsOfWhoeverHasMostAndFizzlesWhenNobodyHasAny()
        {
            // Gravity Dome is the only block-effect card in play, so player 1 is cursed.
            var players = Cursed("Curse of Silence", "Gravity Dome");
            Assert.Equal(1, Count(players[1], "Curse of Silence"));
            // Presses block. If the curse had not muted it, a GravityDomeField would exist 0.3 s
            // later.
            players[1].data.input.shieldWasPressed = true;
            EngineLoop.Run(0.3f);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<GravityDomeField>());

            // A second, fresh scene where nobody has block effects: the curse goes to no one and a
            // pop-up says so. Popups still holds the first scene's pop-ups as well, which a
            // Contains check allows.
            players = Cursed("Curse of Silence");
            Assert.All(players, p => Assert.Equal(0, Count(p, "Curse of Silence")));
            Assert.Contains("Curse of Silence: nobody to curse", string.Join("\n", Popups));
        }

        [Fact]
        public void CurseOfFleshTakesEveryonesRevivesForGoodAndStopsReviveCards()
        {
            var players = Cursed("Curse of Flesh", "It rains, it pours!");
            // Every player, not just the one holding the revive card, ends with one copy and no
            // respawns, neither total nor remaining.
            Assert.All(players, p => Assert.Equal((1, 0, 0), (Count(p, "Curse of Flesh"), p.data.stats.respawns, p.data.stats.remainingRespawns)));
            // The card pool also refuses revive cards to the cursed player.
            Assert.False(ModdingUtils.Utils.Cards.instance.PlayerIsAllowedCard(players[1], GameSetup.FindCard("It rains, it pours!")));
            Assert.Contains(Popups, p => p.Contains("Curse of Flesh") && p.Contains("for good"));
        }

        [Fact]
        public void CurseOfHubrisSealsLegendariesUntilItEnds()
        {
            var players = Versus();
            // Achoo! is the Legendary that the curse seals. It is given before the game so it is
            // held when the curse lands.
            Host.Give(players[1], "Achoo!");
            Picks(players[0], "Curse of Hubris");
            int rounds = 0;
            // Counts round ends. The handler is removed in finally because RoundEnded is static.
            Action ended = () => rounds++;
            GameSetup.RoundEnded += ended;
            try
            {
                FirstFight();
                // The card is taken away during the curse, not just disabled, so it no longer
                // counts as held.
                Assert.Equal(0, Count(players[1], "Achoo!"));
                Assert.Contains("Player 2: Achoo! sealed by Curse of Hubris", string.Join("\n", Popups));
                // Three round ends, with up to 120 s, give the curse time to run out and return
                // the card.
                Assert.True(StepUntil(() => rounds == 3, 120f));
            }
            finally { GameSetup.RoundEnded -= ended; }
            Assert.Equal(1, Count(players[1], "Achoo!"));
            Assert.Contains(_log, l => l.Contains("Curse of Hubris: player 1 gets back Achoo!"));
        }

        [Fact]
        public void CurseOfOblivionEmptiesEveryCardBarEvenALightBlessedOne()
        {
            // Light Blessed does not protect against this curse: all players, player 1 included,
            // end with no cards at all.
            var players = Cursed("Curse of Oblivion", "Light Blessed", "Featherweight");
            Assert.All(players, p => Assert.Empty(p.data.currentCards));
            // The gun is left at 3 max ammo even though Big Mag is gone.
            Assert.Equal(3, players[1].data.weaponHandler.gun.GetComponentInChildren<GunAmmo>().maxAmmo);
        }

        [Fact]
        public void InTheSandboxACurseFliesToItsTargetsAtOnce()
        {
            // A sandbox scene plays no pick phase, so giving the curse casts it at once.
            var players = Host.Fresh(sandbox: true);
            Host.Give(players[0], "Curse of Rust");
            EngineLoop.Run(1f);
            Assert.All(players, p => Assert.Equal(1, Count(p, "Curse of Rust")));
            // Exactly one pop-up is shown, and it announces the curse for everyone rather than
            // player by player.
            Assert.Contains("Everyone: Curse of Rust for 3 rounds", Assert.Single(Popups));
        }

        [Fact]
        public void TwoCopiesOnTheOnlyVictimAreAnnouncedOnceByName()
        {
            var players = Versus();
            // Player 0 is protected, so player 1 is the only possible victim for both copies.
            Host.Give(players[0], "Light Blessed");
            // Two copies are given in one call. Both land on player 1, yet the pop-up names the
            // curse once.
            Host.Give(players[0], "Curse of Rust", 2);
            FirstFight(0.5f);
            Assert.Equal(2, Count(players[1], "Curse of Rust"));
            Assert.Contains("Player 2: Curse of Rust for 3 rounds", string.Join("\n", Popups));
        }

        [Fact]
        public void RegenerationCardsKeepTheirRegenAndTrollItsLifestealWhenACurseLeavesThePlayer()
        {
            var players = Host.Fresh(sandbox: true);
            // The bots are stopped so no damage or kill changes health during the timed checks.
            Idle(players);
            foreach (string title in new[] { "Leech", "Troll Regeneration", "Second Wind", "Bandages" }) Host.Give(players[0], title);
            EngineLoop.Run(2.5f);
            var data = players[0].data;
            // Leech, Troll Regeneration and Second Wind or Bandages add up to 0.04 + 0.03 + 0.1 =
            // 0.17 of max health as regen. With 100 max HP that is 17 per second.
            Assert.Equal(data.maxHealth * (0.04f + 0.03f + 0.1f), data.healthHandler.regeneration, 2);
            // The curse is given to the holder itself. Its arrival resets the LanroRex effects, as
            // the log line below shows.
            Host.Give(players[0], "Curse of Rust");
            EngineLoop.Run(3f);
            // The number of effects removed is not fixed, so only the start and the end of the
            // line are matched.
            Assert.Contains(_log, l => l.Contains("Card reset: removed ") && l.EndsWith(" LanroRex effects from player 0"));
            Assert.Equal(new[] { "Leech", "Troll Regeneration", "Second Wind", "Bandages", "Curse of Rust" }, Titles(players[0]));
            // After the reset the regen is rebuilt to the same 0.17 share, and Troll
            // Regeneration's lifesteal stays at 0.25.
            Assert.Equal(data.maxHealth * (0.04f + 0.03f + 0.1f), data.healthHandler.regeneration, 2);
            Assert.Equal(0.25f, data.stats.lifeSteal, 3);
        }

        [Fact]
        public void LightBlessedPurgesHeldCursesIsSkippedByNewOnesAndHalvesHarmfulStats()
        {
            // Player 1 already holds Light Blessed, so the cast skips player 1.
            var players = Cursed("Curse of Rust", "Light Blessed");
            // The log must list only player 0, and must not list "0, 1".
            Assert.Contains(_log, l => l.Contains("cast Curse of Rust on players 0") && !l.Contains("0, 1"));
            Assert.Equal(0, Count(players[1], "Curse of Rust"));
            // Light Blessed given to an already cursed player removes the held curse.
            Host.Give(players[0], "Light Blessed");
            Assert.Equal(0, Count(players[0], "Curse of Rust"));
            Host.Give(players[1], "Hustler");
            // Hustler's damage penalty is halved: 1 - 0.12 / 2 = 0.94, compared with 0.88 without
            // Light Blessed (see the Hustler test).
            Assert.Equal(0.94f, players[1].data.weaponHandler.gun.damage, 3);
            Host.Give(players[1], "Big Mag"); // a later card leaves the halved penalty as it is
            Assert.Equal(0.94f, players[1].data.weaponHandler.gun.damage, 3);
            Host.Give(players[1], "Light Blessed"); // a second copy: 75 % weaker in all
            // Two copies leave a quarter of the penalty: 1 - 0.12 / 4 = 0.97.
            Assert.Equal(0.97f, players[1].data.weaponHandler.gun.damage, 3);
        }

        [Fact]
        public void ACurseIsCastAtPickEndAnnouncedAtRoundStartAndCountedDownAtEachRoundEnd()
        {
            // Nine rounds to win keeps the game running through the three round ends awaited
            // below.
            var players = Versus(rounds: 9);
            Picks(players[1], "Curse of Rust");
            int rounds = 0;
            // The handler writes a marker into the same log list the plug-in writes to, so a
            // marker's index can be compared with the curse lines.
            Action ended = () => _log.Add("[round ended " + ++rounds + "]");
            GameSetup.RoundEnded += ended;
            try
            {
                GameSetup.StartGame();
                Assert.True(StepUntil(() => rounds == 3, 120f));
            }
            finally { GameSetup.RoundEnded -= ended; }
            // The log lines are searched after the run, and each index is -1 when its line is
            // missing.
            int cast = _log.FindIndex(l => l.Contains("Curses: player 1 cast Curse of Rust on players 0, 1"));
            int announced = _log.FindIndex(l => l.Contains("Curse of Rust for 3 rounds"));
            int expired = _log.FindIndex(l => l.Contains("Curse of Rust expired"));
            // The announcement must come after the cast. The whole log is the failure message,
            // which shows the order.
            Assert.True(cast >= 0 && announced > cast, string.Join("\n", _log));
            // The expiry falls between the second and the third round-end marker.
            Assert.True(expired > _log.IndexOf("[round ended 2]") && expired < _log.IndexOf("[round ended 3]"), string.Join("\n", _log));
            // One expiry line per cursed player, so two here.
            Assert.Equal(2, _log.Count(l => l.Contains("Curse of Rust expired")));
            Assert.All(players, p => Assert.Equal(0, Count(p, "Curse of Rust")));
        }
    
        // ---- round, battle and point hooks ----

        [Fact]
        public void TrashToTreasureGivesFourPercentPerCommonHeldWithoutStacking()
        {
            var players = Versus();
            // Trash to Treasure and Leech are both Commons.
            Host.Give(players[0], "Trash to Treasure");
            Host.Give(players[0], "Leech");
            EngineLoop.Run(0.1f);
            Gun gun = players[0].data.weaponHandler.gun;
            // 1.08 = 1 + 2 × 0.04 for the two Commons. The 1.1 factor does not change with the
            // number of Commons.
            Assert.Equal(1.1f * 1.08f, gun.damage, 3);
            FirstFight(1f);
            // After the pick of Big Mag there are three Commons, so 1.12. The old 1.08 is replaced
            // rather than multiplied in, which is the no-stacking rule.
            Assert.Equal(1.1f * 1.12f, gun.damage, 3);
        }
    
        /// <summary>Bots stand still and hold fire (for timed effects that a kill would cut short).</summary>
        private static void Idle(List<Player> players) => players.ForEach(p => p.GetComponent<PlayerAIBot>().enabled = false);

        /// <summary>Steps until the given number of points (or rounds) has ended.</summary>
        private static void UntilEnded(int points = 0, int rounds = 0)
        {
            // The counts start at zero for each call, so the numbers asked for are counted from
            // now, not from the game start.
            int p = 0, r = 0;
            Action pe = () => p++, re = () => r++;
            GameSetup.PointEnded += pe;
            GameSetup.RoundEnded += re;
            // Waits up to 200 s. The event handlers are removed whatever the result, so later
            // tests don't count into these locals.
            try { Assert.True(StepUntil(() => p >= points && r >= rounds, 200f)); }
            finally { GameSetup.PointEnded -= pe; GameSetup.RoundEnded -= re; }
        }

        [Fact]
        public void CoinFlipCopiesStackOnOneFlipEachRoundAndADeadLoserLosesThemAtRoundEnd()
        {
            // A five-second point with idle bots keeps the fight going while the flip result is
            // read.
            var players = Versus(pointSeconds: 5f);
            Idle(players);
            Host.Give(players[0], "Coin Flip");
            Host.Give(players[0], "Coin Flip");
            Gun gun = players[0].data.weaponHandler.gun;
            FirstFight(1f);
            // Single proves the two copies share one flip: a second line would throw here.
            string flip = _log.Single(l => l.Contains("Coin Flip: player 0 got"));
            // Heads raises damage to 4. Tails keeps damage at 1 but multiplies the 0.3 attack
            // speed by 2.25, which gives 0.675.
            if (flip.Contains("heads")) Assert.Equal(4f, gun.damage, 3);
            else Assert.Equal((1f, 0.3f * 2.25f), (gun.damage, gun.attackSpeed));
            Assert.Contains("(2 copies)", flip);
            bool reverted = false;
            // Records at each round end whether damage and attack speed are back at their base
            // values. Only the last round end counts.
            Action check = () => reverted = gun.damage == 1f && Mathf.Approximately(gun.attackSpeed, 0.3f);
            // Subscribed before the kill so the handler is in place when the round that the kill
            // ends finishes.
            GameSetup.RoundEnded += check;
            // The holder dies and loses the round: the clean-up reaches a dead player too.
            players[0].data.healthHandler.CallTakeDamage(Vector2.up * 1e6f, players[0].transform.position);
            // One round end is enough: with one point per round the death ends the round.
            try { UntilEnded(rounds: 1); }
            finally { GameSetup.RoundEnded -= check; }
            Assert.True(reverted);
        }

        [Fact]
        public void RollTheDiceGivesTheRolledFacesStatsForTheRound()
        {
            // Nine points per round keep the rolled stats in place while they are checked.
            var players = Versus(points: 9, pointSeconds: 5f);
            Host.Give(players[0], "Roll the Dice");
            FirstFight(1f);
            CharacterData d = players[0].data;
            Gun gun = d.weaponHandler.gun;
            var faces = new Dictionary<int, Func<bool>>
            {
                [1] = () => Mathf.Approximately(d.maxHealth, 40f),
                [2] = () => d.block.additionalBlocks == 4,
                [3] = () => Mathf.Approximately(gun.damage, 8.5f) && gun.GetComponentInChildren<GunAmmo>().maxAmmo == 1,
                [4] = () => Mathf.Approximately(d.maxHealth, 200f) && Mathf.Approximately(d.stats.lifeSteal, 1.5f),
                [5] = () => gun.reflects == 10,
                [6] = () => Mathf.Approximately(gun.attackSpeed, 0.3f / 11f),
            };
            // The roll's log line ends in the face number.
            string roll = _log.Single(l => l.Contains("Roll the Dice: player 0 rolled a"));
            // The last character turned into a number, for example '4' - '0' = 4, picks the face's
            // check. The roll line is the failure message.
            Assert.True(faces[roll.Last() - '0'](), roll);
        }

        [Fact]
        public void StrengthInNumbersGivesFifteenPercentPerOpponent()
        {
            // Three players give the holder two opponents, so 1 + 2 × 0.15 = 1.3.
            var players = Versus(bots: 3, points: 9, pointSeconds: 5f);
            Idle(players);
            Host.Give(players[0], "Strength in Numbers");
            FirstFight(1f);
            Assert.Equal(1.3f, players[0].data.weaponHandler.gun.damage, 3);
            // Only the holder gains the bonus.
            Assert.Equal(1f, players[1].data.weaponHandler.gun.damage, 3);
        }

        [Fact]
        public void SugarRushSpeedsUpTheFirstTenSecondsOfEachFight()
        {
            // A 30 s point keeps one fight going across the whole check.
            var players = Versus(pointSeconds: 30f);
            Idle(players);
            Host.Give(players[0], "Sugar Rush");
            FirstFight(1f);
            Assert.Equal(1.25f, players[0].data.stats.movementSpeed, 3);
            // One second in plus ten more is past the first ten seconds, so the speed has dropped
            // back to 1.
            EngineLoop.Run(10f);
            Assert.Equal(1f, players[0].data.stats.movementSpeed, 3);
        }

        [Fact]
        public void UnderdogWakesAfterThreeLostPointsInARowAndSleepsAfterAWin()
        {
            // The bots are idle, so no one kills anyone. Each one-second point then goes to the
            // healthier team, which is player 1 with Heavyweight, and player 0 loses every point.
            var players = Versus(points: 9);
            Idle(players);
            Host.Give(players[0], "Underdog");
            Host.Give(players[1], "Heavyweight");
            Gun gun = players[0].data.weaponHandler.gun;
            GameSetup.StartGame();
            UntilEnded(points: 3);
            // Right after the third lost point the card has not yet acted.
            Assert.Equal(1f, gun.damage);
            // It turns on within two seconds, when the next fight starts.
            Assert.True(StepUntil(() => gun.damage > 1f, 2f));
            // While active the card doubles damage and speed and adds one block.
            Assert.Equal((2f, 2f, 1), (gun.damage, players[0].data.stats.movementSpeed, players[0].data.block.additionalBlocks));
            Assert.Contains(_log, l => l.Contains("Underdog: player 0 lost 3 points in a row, active"));
            // With player 1 at 1 health, player 0 is the healthier one and wins the next point,
            // which ends the streak.
            players[1].data.health = 1f;
            UntilEnded(points: 1);
            // The extra second lets the card switch off before damage is read.
            EngineLoop.Run(1f);
            Assert.Equal(1f, gun.damage);
        }

        [Fact]
        public void HeartOfDarknessDarkensTheLocalNonHolderForFiveSeconds()
        {
            var players = Versus(pointSeconds: 30f);
            Idle(players);
            // With player 1 not owned by this client, player 0 is the only local player who
            // doesn't hold the card, so only player 0's screen goes dark.
            players[1].data.view.IsMine = false;
            Host.Give(players[1], "Heart of Darkness");
            FirstFight(1f);
            Assert.Contains(_log, l => l.Contains("Heart of Darkness: player 0's screen goes dark for 5s"));
            // One Darkness object exists during the effect, and it is gone after five seconds.
            Assert.Single(UnityEngine.Object.FindObjectsOfType<Darkness>());
            EngineLoop.Run(5f);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<Darkness>());
        }

        [Fact]
        public void AHotPotatoLandsOnSomeoneAtPointStartAndExplodesForFortyPercentWithoutKilling()
        {
            var players = Versus(pointSeconds: 30f);
            Idle(players);
            Host.Give(players[0], "Hot Potato");
            FirstFight();
            // Single demands exactly one spawn line. The player ID is its last character.
            string spawn = _log.Single(l => l.Contains("Hot Potato: bomb ") && l.Contains(" for player"));
            // Reading one character works only for IDs 0 to 9, which is enough for two players.
            Player holder = players[spawn.Last() - '0'];
            // With health lowered to 30, the explosion would kill if it dealt a fixed amount above
            // that. The check below proves the holder survives and takes some damage.
            holder.data.health = 30f;
            // Waits up to 10 s for the explosion line naming the holder.
            Assert.True(StepUntil(() => _log.Any(l => l.Contains(" exploded on player " + holder.playerID)), 10f));
            Assert.False(holder.data.dead);
            Assert.True(holder.data.health > 0f && holder.data.health < 30f);
        }

        [Fact]
        public void ItRainsItPoursBurnsEveryoneButTheHolderAndChangesWeatherEachFight()
        {
            var players = Versus(points: 9, pointSeconds: 5f);
            Idle(players);
            Host.Give(players[0], "It rains, it pours!");
            FirstFight();
            // The two players are moved to opposite sides, 22 units from the center and 2 units
            // above the bottom, so only the weather can reach them.
            players.ForEach(p => p.transform.position = new Vector3(p.playerID == 0 ? -22f : 22f, -GameSetup.HalfHeight + 2f, 0f));
            EngineLoop.Run(4f);
            Assert.Contains(_log, l => l.Contains("It rains, it pours: player 0 brings acid rain"));
            // The holder takes no rain damage and stays at full health.
            Assert.Equal(players[0].data.maxHealth, players[0].data.health);
            Assert.True(players[1].data.health < players[1].data.maxHealth);
            UntilEnded(points: 1);
            // After the point ends, the next fight brings a different weather, lava.
            Assert.True(StepUntil(() => _log.Any(l => l.Contains("It rains, it pours: player 0 brings lava"))));
        }

        [Fact]
        public void DeadOrAliveMarksTheLeadersWhoThenTakeMoreDamage()
        {
            // Half-second points with idle bots: Heavyweight makes player 1 win the first point
            // and lead.
            var players = Versus(points: 9, pointSeconds: 0.5f);
            Idle(players);
            Host.Give(players[0], "Dead or Alive");
            Host.Give(players[1], "Heavyweight");
            FirstFight();
            // No one is marked in the first fight, because no point has been won yet.
            Assert.DoesNotContain(_log, l => l.Contains("is wanted"));
            UntilEnded(points: 1);
            // The mark is set once the next battle starts.
            Assert.True(StepUntil(() => GM_ArmsRace.instance.battleOngoing));
            Assert.Contains(_log, l => l.Contains("Dead or Alive: player 1 is wanted (+25% damage taken, 1 copies)"));
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<TextMesh>(), t => t.text == "WANTED");
            float before = players[1].data.health, other = players[0].data.health;
            // The same 10 damage goes to both players. The marked player takes 10 × 1.25 = 12.5,
            // and the unmarked one takes 10.
            players[1].data.healthHandler.DoDamage(Vector2.up * 10f, Vector2.zero, Color.red);
            players[0].data.healthHandler.DoDamage(Vector2.up * 10f, Vector2.zero, Color.red);
            Assert.Equal(12.5f, before - players[1].data.health, 2);
            Assert.Equal(10f, other - players[0].data.health, 2);
        }
    
        [Fact]
        public void FireUpGrowsWithEachKillAndHalvesWhenItsHolderLosesAPoint()
        {
            // A 30 s point lets kills end points, so the stack count comes from kills rather than
            // from timeouts.
            var players = Versus(points: 9, pointSeconds: 30f);
            Host.Give(players[0], "Fire Up!");
            Host.Give(players[1], "Glass Cannon");
            Gun gun = players[0].data.weaponHandler.gun;
            GameSetup.StartGame();
            // Waits up to 120 s for the second kill. The whole log is the failure message.
            Assert.True(StepUntil(() => _log.Any(l => l.Contains("Fire Up!: player 0 got a kill, 2 stacks")), 120f), string.Join("\n", _log));
            Assert.True(StepUntil(() => GM_ArmsRace.instance.battleOngoing));
            // Two stacks give 1.24, which is 1 + 2 × 0.12.
            Assert.Equal(1.24f, gun.damage, 3);
            // Player 1 is named as the source, so this death counts as a lost point for player 0
            // and halves its stacks.
            players[0].data.healthHandler.DoDamage(Vector2.up * 1000f, Vector2.zero, Color.red, null, players[1]);
            Assert.True(StepUntil(() => _log.Any(l => l.Contains("Fire Up!: player 0 lost the point, 2 -> 1 stacks"))));
        }

        // ---- pick phase and card pool ----

        private static CardInfo.Rarity Rarity(string name) => RarityLib.Utils.RarityUtils.GetRarity(name);

        /// <summary>
        /// First throws when the card isn't held, which fails the test just as an assert would.
        /// </summary>
        private static CardInfo Held(Player p, string title) => p.data.currentCards.First(c => c.cardName == title);

        /// <summary>The card title named in the plug-in's last log line holding the text, between it and the end (or the given tail).</summary>
        private string Named(string text, string tail = "")
        {
            // Only lines from the LanroRex log source count, taking the last one that holds the
            // text.
            string line = _log.Last(l => l.Contains(":LanroRex] ") && l.Contains(text));
            // Cuts everything up to and including the text. For example, "Copycat: player 0 steals
            // Leech from player 1" with the text "Copycat: player 0 steals " leaves "Leech from
            // player 1".
            string rest = line.Substring(line.IndexOf(text) + text.Length);
            // With the tail " from player 1" this returns "Leech". If the tail isn't found,
            // IndexOf gives -1 and Substring throws.
            return tail == "" ? rest : rest.Substring(0, rest.IndexOf(tail));
        }

        [Fact]
        public void MysteryBoxOpensIntoTwoNonCurseCardsPerCopyOnce()
        {
            // Nine points per round keep the first round going while the opened cards are checked.
            var players = Versus(points: 9);
            Host.Give(players[0], "Mystery Box");
            Host.Give(players[0], "Mystery Box");
            FirstFight();
            // Two log lines per copy, so four for two boxes.
            Assert.Equal(4, _log.Count(l => l.Contains("Mystery Box: player 0 gets")));
            // Any combo merge among the new cards changes the card count, so a merge line is
            // accepted instead of 7 cards.
            Assert.True(players[0].data.currentCards.Count == 7 || _log.Any(l => l.Contains("Combos: player 0 merges")));
            Assert.DoesNotContain(players[0].data.currentCards, c => Curses.Of(c) != null);
        }

        [Fact]
        public void CopycatStealsACardFromAnOpponentForGood()
        {
            var players = Versus(points: 9);
            Host.Give(players[0], "Copycat");
            Host.Give(players[1], "Leech");
            FirstFight();
            // The stolen card is either Leech or the picked Big Mag, read from the log.
            string card = Named("Copycat: player 0 steals ", " from player 1");
            Assert.Equal(1, Count(players[0], card));
            // If Big Mag was taken, player 1 still holds one. If Leech was taken, player 1 holds
            // none.
            Assert.Equal(card == "Big Mag" ? 1 : 0, Count(players[1], card));
            Assert.Equal(1, Count(players[1], card == "Big Mag" ? "Leech" : "Big Mag"));
        }

        [Fact]
        public void BetterCallSaulTurnsACommonIntoARare()
        {
            var players = Versus(points: 9);
            Host.Give(players[0], "Better Call Saul");
            Host.Give(players[0], "Featherweight");
            FirstFight();
            string deal = _log.Single(l => l.Contains("Better Call Saul: player 0's deal"));
            // The old card is the part between "'s deal" and " becomes ", after the last ": ". The
            // reward is everything after " becomes ".
            string old = Named("'s deal", " becomes ").Split(": ").Last(), reward = Named(" becomes ");
            // The log line says whose deal it is. The reward goes to player 1 only when the line
            // names player 1.
            Player target = deal.Contains("goes to player 1") ? players[1] : players[0];
            Assert.Equal(CardInfo.Rarity.Rare, Held(target, reward).rarity);
            // One Common remains when player 0 gets the reward, and none when player 1 does.
            Assert.Equal(target == players[0] ? 1 : 0, target.data.currentCards.Count(c => c.rarity == CardInfo.Rarity.Common));
            Assert.Contains($": {old} becomes {reward}!", string.Join("\n", Popups));
        }

        [Fact]
        public void RichPeopleProblemsTurnsIntoThreeEpics()
        {
            var players = Versus(points: 9);
            Host.Give(players[0], "Rich People Problems");
            FirstFight();
            Assert.Equal(0, Count(players[0], "Rich People Problems"));
            // The log lists the three Epics separated by ", ", and each one must be held as an
            // Epic.
            string[] epics = Named("Rich People Problems: player 0 gets ").Split(", ");
            Assert.Equal(3, epics.Length);
            Assert.All(epics, e => Assert.Equal(Rarity("Epic"), Held(players[0], e).rarity));
            Assert.Contains($"Player 1 gets {string.Join(", ", epics)}!", string.Join("\n", Popups));
        }

        [Fact]
        public void MainCharacterSyndromeBecomesALegendaryForOnePoint()
        {
            var players = Versus(points: 9);
            Idle(players);
            Host.Give(players[0], "Main Character Syndrome");
            FirstFight();
            // The name sits between the prefix and " for a point".
            string legendary = Named("Main Character Syndrome: player 0 gets ", " for a point");
            Assert.Equal(Rarity("Legendary"), Held(players[0], legendary).rarity);
            Assert.Equal(0, Count(players[0], "Main Character Syndrome"));
            Assert.Contains($"Player 1 is the main character: {legendary}!", string.Join("\n", Popups));
            UntilEnded(points: 1);
            // When the point ends, both the lent Legendary and Main Character Syndrome are gone,
            // and only the picked Big Mag is left.
            Assert.Equal(new[] { "Big Mag" }, Titles(players[0]));
        }

        [Fact]
        public void HustlerLendsAnEpicForOnePointAndKeepsItsMalus()
        {
            var players = Versus(points: 9);
            Idle(players);
            Host.Give(players[0], "Hustler");
            FirstFight();
            // The lent card's name sits between the prefix and " for a point".
            string epic = Named("Hustler: player 0 gets ", " for a point");
            Assert.Equal(Rarity("Epic"), Held(players[0], epic).rarity);
            Assert.Contains($"Player 1 hustled an Epic: {epic}!", string.Join("\n", Popups));
            UntilEnded(points: 1);
            // When the point ends, the Epic leaves and Hustler stays.
            Assert.Equal(new[] { "Hustler", "Big Mag" }, Titles(players[0]));
            EngineLoop.Run(0.1f); // the stats of a removal land a few frames later
            // Hustler alone lowers damage to 0.88, which the Light Blessed test halves.
            Assert.Equal(0.88f, players[0].data.weaponHandler.gun.damage, 3);
        }

        [Fact]
        public void KingpinLendsADifferentEpicEachFight()
        {
            var players = Versus(points: 9);
            Idle(players);
            Host.Give(players[0], "Kingpin");
            FirstFight();
            string first = Named("Kingpin: player 0 gets ", " for a point");
            Assert.Equal(Rarity("Epic"), Held(players[0], first).rarity);
            Assert.Contains($"Kingpin Player 1's cut this fight: {first}", string.Join("\n", Popups));
            UntilEnded(points: 1);
            // Waits for the second fight, in which the card lends an Epic again.
            Assert.True(StepUntil(() => GM_ArmsRace.instance.battleOngoing));
            string second = Named("Kingpin: player 0 gets ", " for a point");
            // The first fight's Epic is gone, and the newly lent one comes after Big Mag.
            Assert.Equal(new[] { "Kingpin", "Big Mag", second }, Titles(players[0]));
        }

        [Fact]
        public void ChaosEngineGivesAnExtraPickOfRareOrBetterNonCurseCards()
        {
            var players = Versus(points: 9);
            Host.Give(players[0], "Chaos Engine");
            // A queue of a single Big Mag covers the normal pick only. The extra pick takes no
            // queued card.
            GameSetup.Wanted[0] = new Queue<string>(new[] { "Big Mag" });
            FirstFight();
            Assert.Contains("Chaos Engine: Player 1 gets an extra pick!", string.Join("\n", Popups));
            CardInfo extra = players[0].data.currentCards.Last();
            // Chaos Engine, Big Mag and the extra card make three.
            Assert.Equal(3, players[0].data.currentCards.Count);
            // The extra pick must be Rare or better and not a curse. The card's name is the
            // failure message.
            Assert.True(extra.rarity != CardInfo.Rarity.Common && extra.rarity != CardInfo.Rarity.Uncommon && Curses.Of(extra) == null, extra.cardName);
        }

        [Fact]
        public void ChooseYourFateDealsOneHandOfLegendariesPerCopy()
        {
            var players = Versus(points: 9);
            Host.Give(players[0], "Choose your fate");
            // Without a queue for player 0, its pick comes from the hand it is dealt, which is
            // Legendaries here.
            GameSetup.Wanted.Remove(0);
            FirstFight();
            // One copy gives one hand of Legendaries, shown as 1/1 used.
            Assert.Contains(_log, l => l.Contains("Choose your fate: player 0 gets a hand of Legendaries (1/1 used)"));
            Assert.Equal(Rarity("Legendary"), players[0].data.currentCards.Last().rarity);
        }

        [Fact]
        public void TwistOfFateTwistsOfferedCardsToAnotherRarity()
        {
            var players = Versus();
            // Seven copies, and no queue for player 0, so the pick comes from offered cards.
            for (int i = 0; i < 7; i++) Host.Give(players[0], "Twist of Fate");
            GameSetup.Wanted.Remove(0);
            GameSetup.StartGame();
            // Passes once any twist line is logged within 60 s.
            Assert.True(StepUntil(() => _log.Any(l => l.Contains("Twist of Fate: player 0's ") && l.Contains(" twists ")), 60f));
        }

        [Fact]
        public void TaxCollectorGainsSixPercentForEachRareAnOpponentPicks()
        {
            var players = Versus(points: 9, pointSeconds: 5f);
            Host.Give(players[0], "Tax Collector");
            // Player 1's pick of Light Blessed, a Rare, is taxed.
            Picks(players[1], "Light Blessed");
            FirstFight(1f);
            Assert.Contains(_log, l => l.Contains("Tax Collector: player 1 picked Light Blessed, player 0 now has 1 taxes"));
            // One tax gives 1 + 0.06 damage.
            Assert.Equal(1.06f, players[0].data.weaponHandler.gun.damage, 3);
        }
    
        [Theory]
        [InlineData("Mystery Box", "Mystery Box: player 0 gets")]
        [InlineData("Copycat", "Copycat: player 0 steals Leech from player 1")]
        [InlineData("Hustler", "Hustler: player 0 gets")]
        [InlineData("Kingpin", "Kingpin: player 0 gets")]
        [InlineData("Main Character Syndrome", "Main Character Syndrome: player 0 gets")]
        [InlineData("Rich People Problems", "Rich People Problems: player 0 gets")]
        [InlineData("Coin Flip", "Coin Flip: player 0 got")]
        [InlineData("Roll the Dice", "Roll the Dice: player 0 rolled a")]
        [InlineData("Strength in Numbers", "Strength in Numbers: player 0, 1 opponents")]
        [InlineData("It rains, it pours!", "It rains, it pours: player 0 brings acid rain")]
        [InlineData("Hot Potato", "Hot Potato: bomb")]
        public void InTheSandboxHookCardsActWhenAdded(string card, string logged)
        {
            // A sandbox scene: each card acts as soon as it is given, without any pick phase or
            // round.
            var players = Host.Fresh(sandbox: true);
            // Player 1 holds Leech so that Copycat has a card to steal.
            Host.Give(players[1], "Leech");
            Host.Give(players[0], card);
            // Two seconds is enough for every card in the list to write its log line.
            EngineLoop.Run(2f);
            Assert.Contains(_log, l => l.Contains(logged));
        }
    }
}
