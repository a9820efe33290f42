using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using LanroRex.Cards;
using UnboundLib;
using UnityEngine;
using Xunit;

namespace LanroRex.Tests
{
    /// <summary>Issue 14: pick-phase and round/point hook cards, the curses and the secret combos, played in the versus mode.</summary>
    public class HookCardTests : IDisposable
    {
        private readonly List<string> _log = new List<string>();
        private readonly int _popups = Unbound.ShownPopups.Count;

        public HookCardTests() => ManualLogSource.LineWritten += _log.Add;

        public void Dispose() => ManualLogSource.LineWritten -= _log.Add;

        private List<string> Popups => Unbound.ShownPopups.Skip(_popups).ToList();

        /// <summary>A versus scene with short points (1 s, then the healthiest team wins); every player picks Big Mag unless told otherwise.</summary>
        private static List<Player> Versus(int bots = 2, int points = 1, int rounds = 5, float pointSeconds = 1f)
        {
            var players = Host.Fresh(bots);
            GM_ArmsRace.instance.pointsToWinRound = points;
            GM_ArmsRace.instance.roundsToWinGame = rounds;
            GM_ArmsRace.instance.pointTimeLimit = pointSeconds;
            foreach (var p in players) GameSetup.Wanted[p.playerID] = new Queue<string>(Enumerable.Repeat("Big Mag", 20));
            return players;
        }

        /// <summary>The player's next picks, before the Big Mags.</summary>
        private static void Picks(Player player, params string[] titles) =>
            GameSetup.Wanted[player.playerID] = new Queue<string>(titles.Concat(Enumerable.Repeat("Big Mag", 20)));

        private static bool StepUntil(Func<bool> done, float seconds = 60f)
        {
            for (float t = 0f; t < seconds && !done(); t += 0.02f) EngineLoop.Step();
            return done();
        }

        /// <summary>Starts the game and steps into the first fight (after the first pick phase and its hooks).</summary>
        private static void FirstFight(float into = 0.1f)
        {
            GameSetup.StartGame();
            Assert.True(StepUntil(() => GM_ArmsRace.instance.battleOngoing));
            EngineLoop.Run(into);
        }

        private static int Count(Player p, string title) => p.data.currentCards.Count(c => c != null && c.cardName == title);

        private static string[] Titles(Player p) => p.data.currentCards.Select(c => c.cardName).ToArray();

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
            var players = Versus();
            foreach (string card in ingredients) Host.Give(players[0], card);
            FirstFight();
            Assert.Equal(1, Count(players[0], result));
            Assert.All(ingredients, i => Assert.Equal(0, Count(players[0], i)));
            Assert.Contains($"Player 1 found a secret combo: {result}!", string.Join("\n", Popups));
            Assert.Equal(result, Bar(0).hovered?.cardName);
        }

        [Fact]
        public void SecretIngredientStandsInForOneMissingIngredientOnly()
        {
            var players = Versus();
            Host.Give(players[0], "Flashbang");
            Host.Give(players[0], "Secret Ingredient");
            Host.Give(players[1], "Sugar Rush");
            Host.Give(players[1], "Secret Ingredient");
            FirstFight();
            Assert.Equal(new[] { "Big Mag", "Cluster Bang" }, Titles(players[0]));
            Assert.Contains(_log, l => l.Contains("Combos: player 0 merges into Cluster Bang (Secret Ingredient)"));
            Assert.Equal(new[] { "Sugar Rush", "Secret Ingredient", "Big Mag" }, Titles(players[1]));
        }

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

        [Fact]
        public void InTheSandboxIngredientsMergeAtOnceButWithoutTheSecretIngredient()
        {
            var players = Host.Fresh(sandbox: true);
            Host.Give(players[0], "Flashbang");
            Host.Give(players[0], "Concussion Grenade");
            Host.Give(players[1], "Flashbang");
            Host.Give(players[1], "Secret Ingredient");
            EngineLoop.Run(3f);
            Assert.Equal(new[] { "Cluster Bang" }, Titles(players[0]));
            Assert.Equal(new[] { "Flashbang", "Secret Ingredient" }, Titles(players[1]));
        }

        // ---- curses ----

        /// <summary>Player 1 holds the cards that make it the target; player 0 takes the curse at the first pick; then into the fight.</summary>
        private static List<Player> Cursed(string curse, params string[] victimCards)
        {
            var players = Versus();
            foreach (string card in victimCards) Host.Give(players[1], card);
            Picks(players[0], curse);
            FirstFight(0.5f);
            return players;
        }

        [Fact]
        public void CurseOfChainsTakesTheFastestBackToBaseMovementJumpsAndBlocksAndHoldsThroughLaterPicks()
        {
            var players = Cursed("Curse of Chains", "Featherweight", "Parkour!");
            CharacterData d = players[1].data;
            Assert.Equal(1, Count(players[1], "Curse of Chains"));
            Host.Give(players[1], "Quick as the Wind");
            Assert.Equal((1f, 1, 0, 1f), (d.stats.movementSpeed, d.jumps, d.block.additionalBlocks, d.block.cdMultiplier));
        }

        [Fact]
        public void CurseOfFamineTakesRegenAndLifestealFromTheBestHealer()
        {
            var players = Cursed("Curse of Famine", "Leech");
            Assert.Equal(1, Count(players[1], "Curse of Famine"));
            Assert.Equal((0f, 0f), (players[1].data.healthHandler.regeneration, players[1].data.stats.lifeSteal));
        }

        [Fact]
        public void CurseOfRustPutsEveryonesFireRateAndBulletSpeedBack()
        {
            var players = Cursed("Curse of Rust", "Overclock", "Supersonic Bullets");
            Assert.All(players, p => Assert.Equal((1, 0.3f, 1f, 1f), (Count(p, "Curse of Rust"), p.data.weaponHandler.gun.attackSpeed,
                p.data.weaponHandler.gun.attackSpeedMultiplier, p.data.weaponHandler.gun.projectileSpeed)));
        }

        [Fact]
        public void CurseOfStoneStopsTheMostBouncingBullets()
        {
            var players = Cursed("Curse of Stone", "Rubber Gun");
            Assert.Equal(1, Count(players[1], "Curse of Stone"));
            Assert.Equal(0, players[1].data.weaponHandler.gun.reflects);
        }

        [Fact]
        public void CurseOfWeaknessHalvesTheHighestDpsPlayersDamage()
        {
            var players = Versus();
            Host.Give(players[1], "Glass Cannon");
            Gun gun = players[1].data.weaponHandler.gun;
            float before = gun.damage * gun.bulletDamageMultiplier;
            Picks(players[0], "Curse of Weakness");
            FirstFight(0.5f);
            Assert.Equal(1, Count(players[1], "Curse of Weakness"));
            Assert.Equal(before / 2f, gun.damage * gun.bulletDamageMultiplier, 3);
        }

        [Fact]
        public void CurseOfAgonyDrainsTheBiggestMaxHealthDuringTheFightAndGivesItBackAtPointEnd()
        {
            var players = Versus(pointSeconds: 3f);
            Host.Give(players[1], "Heavyweight");
            float full = players[1].data.maxHealth;
            Picks(players[0], "Curse of Agony");
            bool ended = false;
            Action onEnd = () => ended = true;
            GameSetup.PointEnded += onEnd;
            try
            {
                GameSetup.StartGame();
                Assert.True(StepUntil(() => _log.Any(l => l.Contains("Curse of Agony: player 1 -6.4 max HP, now 153.6"))));
                Assert.Equal(full - 6.4f, players[1].data.maxHealth, 2);
                Assert.True(StepUntil(() => ended));
            }
            finally { GameSetup.PointEnded -= onEnd; }
            Assert.Equal(full, players[1].data.maxHealth, 2);
        }

        [Fact]
        public void CurseOfSilenceMutesTheBlockEffectsOfWhoeverHasMostAndFizzlesWhenNobodyHasAny()
        {
            var players = Cursed("Curse of Silence", "Gravity Dome");
            Assert.Equal(1, Count(players[1], "Curse of Silence"));
            players[1].data.input.shieldWasPressed = true;
            EngineLoop.Run(0.3f);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<GravityDomeField>());

            players = Cursed("Curse of Silence");
            Assert.All(players, p => Assert.Equal(0, Count(p, "Curse of Silence")));
            Assert.Contains("Curse of Silence: nobody to curse", string.Join("\n", Popups));
        }

        [Fact]
        public void CurseOfFleshTakesEveryonesRevivesForGoodAndStopsReviveCards()
        {
            var players = Cursed("Curse of Flesh", "It rains, it pours!");
            Assert.All(players, p => Assert.Equal((1, 0, 0), (Count(p, "Curse of Flesh"), p.data.stats.respawns, p.data.stats.remainingRespawns)));
            Assert.False(ModdingUtils.Utils.Cards.instance.PlayerIsAllowedCard(players[1], GameSetup.FindCard("It rains, it pours!")));
            Assert.Contains(Popups, p => p.Contains("Curse of Flesh") && p.Contains("for good"));
        }

        [Fact]
        public void CurseOfHubrisSealsLegendariesUntilItEnds()
        {
            var players = Versus();
            Host.Give(players[1], "Achoo!");
            Picks(players[0], "Curse of Hubris");
            int rounds = 0;
            Action ended = () => rounds++;
            GameSetup.RoundEnded += ended;
            try
            {
                FirstFight();
                Assert.Equal(0, Count(players[1], "Achoo!"));
                Assert.Contains("Player 2: Achoo! sealed by Curse of Hubris", string.Join("\n", Popups));
                Assert.True(StepUntil(() => rounds == 3, 120f));
            }
            finally { GameSetup.RoundEnded -= ended; }
            Assert.Equal(1, Count(players[1], "Achoo!"));
            Assert.Contains(_log, l => l.Contains("Curse of Hubris: player 1 gets back Achoo!"));
        }

        [Fact]
        public void CurseOfOblivionEmptiesEveryCardBar()
        {
            var players = Cursed("Curse of Oblivion", "Big Mag", "Featherweight");
            Assert.All(players, p => Assert.Empty(p.data.currentCards));
            Assert.Equal(3, players[1].data.weaponHandler.gun.GetComponentInChildren<GunAmmo>().maxAmmo);
        }

        [Fact]
        public void InTheSandboxACurseFliesToItsTargetsAtOnce()
        {
            var players = Host.Fresh(sandbox: true);
            Host.Give(players[0], "Curse of Rust");
            EngineLoop.Run(1f);
            Assert.All(players, p => Assert.Equal(1, Count(p, "Curse of Rust")));
            Assert.Contains(Popups, p => p.Contains("Curse of Rust"));
        }

        [Fact]
        public void LightBlessedPurgesHeldCursesIsSkippedByNewOnesAndHalvesHarmfulStats()
        {
            var players = Cursed("Curse of Rust", "Light Blessed");
            Assert.Contains(_log, l => l.Contains("cast Curse of Rust on players 0") && !l.Contains("0, 1"));
            Assert.Equal(0, Count(players[1], "Curse of Rust"));
            Host.Give(players[0], "Light Blessed");
            Assert.Equal(0, Count(players[0], "Curse of Rust"));
            Host.Give(players[1], "Hustler");
            Assert.Equal(0.94f, players[1].data.weaponHandler.gun.damage, 3);
        }

        [Fact]
        public void ACurseIsCastAtPickEndAnnouncedAtRoundStartAndCountedDownAtEachRoundEnd()
        {
            var players = Versus(rounds: 9);
            Picks(players[1], "Curse of Rust");
            int rounds = 0;
            Action ended = () => _log.Add("[round ended " + ++rounds + "]");
            GameSetup.RoundEnded += ended;
            try
            {
                GameSetup.StartGame();
                Assert.True(StepUntil(() => rounds == 3, 120f));
            }
            finally { GameSetup.RoundEnded -= ended; }
            int cast = _log.FindIndex(l => l.Contains("Curses: player 1 cast Curse of Rust on players 0, 1"));
            int announced = _log.FindIndex(l => l.Contains("Curse of Rust for 3 rounds"));
            int expired = _log.FindIndex(l => l.Contains("Curse of Rust expired"));
            Assert.True(cast >= 0 && announced > cast, string.Join("\n", _log));
            Assert.True(expired > _log.IndexOf("[round ended 2]") && expired < _log.IndexOf("[round ended 3]"), string.Join("\n", _log));
            Assert.Equal(2, _log.Count(l => l.Contains("Curse of Rust expired")));
            Assert.All(players, p => Assert.Equal(0, Count(p, "Curse of Rust")));
        }
    
        // ---- round, battle and point hooks ----

        [Fact]
        public void TrashToTreasureGivesFourPercentPerCommonHeldWithoutStacking()
        {
            var players = Versus();
            Host.Give(players[0], "Trash to Treasure");
            Host.Give(players[0], "Leech");
            EngineLoop.Run(0.1f);
            Gun gun = players[0].data.weaponHandler.gun;
            Assert.Equal(1.1f * 1.08f, gun.damage, 3);
            FirstFight(1f);
            Assert.Equal(1.1f * 1.12f, gun.damage, 3);
        }
    }
}
