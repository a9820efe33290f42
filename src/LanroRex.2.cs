/*
 * Entry point of the BepInEx plugin. Awake publishes the instance and logger and applies every
 * Harmony patch in the assembly. Start then registers credits, starts loading sounds from the
 * plugin's folder and builds each custom card, storing the built CardInfo in that card's static
 * Card field. It then adds the sandbox test keys if the config allows and hooks card logic into
 * game mode events.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.IO;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnityEngine;

namespace LanroRex
{
    /// <summary>
    /// Each listed plugin is a hard dependency, so BepInEx will not load this plugin without them.
    /// </summary>
    [BepInDependency("com.willis.rounds.unbound", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("pykess.rounds.plugins.moddingutils", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("root.rarity.lib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.CrazyCoders.Rounds.RarityBundle", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.teltelin.rounds.hazards", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(ModId, ModName, Version)]
    [BepInProcess("Rounds.exe")]
    public class LanroRex : BaseUnityPlugin
    {
        public const string ModId = "com.teltelin.rounds.chaos";
        public const string ModName = "LanroRex";
        public const string Version = "1.0.1";

        public const string CardModName = "Teltelin";

        public static LanroRex Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }

        /// <summary>
        /// Each lambda reads its Card field when called, not when the array is built, so it returns
        /// null for any card that is not built yet. Indexes 0 to 7 go to F1 to F8, and 8 to 10 go
        /// to Shift+F1 to Shift+F3.
        /// </summary>
        internal static readonly Func<CardInfo>[] TestCards =
        {
            () => Cards.RussianRoulette.Card, () => Cards.DiscoRounds.Card, () => Cards.Earthquake.Card,
            () => Cards.ShieldOMatic.Card, () => Cards.Copycat.Card, () => Cards.SniperBullets.Card,
            () => Cards.ShrinkRay.Card, () => Cards.Vanish.Card, () => Cards.BigBoned.Card,
            () => Cards.Snowball.Card, () => Cards.KegLauncher.Card,
        };

        private void Awake()
        {
            // Instance and Log are set first because other classes use them; for example, Minions
            // starts coroutines on Instance.
            Instance = this;
            Log = Logger;
            new Harmony(ModId).PatchAll();
        }

        private void Start()
        {
            Unbound.RegisterCredits(ModName, new[] { CardModName }, new string[0], new string[0]);

            // Sounds are looked for in the folder that holds the plugin's DLL.
            StartCoroutine(Sounds.LoadAll(Path.GetDirectoryName(Info.Location)));

            CustomCard.BuildCard<Cards.RussianRoulette>(card => Cards.RussianRoulette.Card = card);
            CustomCard.BuildCard<Cards.DiscoRounds>(card => Cards.DiscoRounds.Card = card);
            CustomCard.BuildCard<Cards.Earthquake>(card => Cards.Earthquake.Card = card);
            CustomCard.BuildCard<Cards.ShieldOMatic>(card => Cards.ShieldOMatic.Card = card);
            CustomCard.BuildCard<Cards.Copycat>(card => Cards.Copycat.Card = card);
            CustomCard.BuildCard<Cards.SniperBullets>(card => Cards.SniperBullets.Card = card);
            CustomCard.BuildCard<Cards.ShrinkRay>(card => Cards.ShrinkRay.Card = card);
            CustomCard.BuildCard<Cards.Vanish>(card => Cards.Vanish.Card = card);
            CustomCard.BuildCard<Cards.BigBoned>(card => Cards.BigBoned.Card = card);
            CustomCard.BuildCard<Cards.Snowball>(card => Cards.Snowball.Card = card);
            CustomCard.BuildCard<Cards.KegLauncher>(card => Cards.KegLauncher.Card = card);

            // This is off unless turned on in the config file, where it is stored under the
            // Testing section.
            if (Config.Bind("Testing", "SandboxTestKeys", false,
                "Sandbox only: F1-F8 and Shift+F1-F8 give you LanroRex cards, F9 removes your cards, F10 spawns a dummy, F11 spawns a bot.").Value)
            {
                gameObject.AddComponent<TestTools>();
            }

            GameModeManager.AddHook(GameModeHooks.HookRoundStart, Cards.Copycat.OnRoundStart);
            GameModeManager.AddHook(GameModeHooks.HookRoundEnd, Cards.Copycat.OnRoundEnd);
            // Copycat's round-end handler also runs when the game ends.
            GameModeManager.AddHook(GameModeHooks.HookGameEnd, Cards.Copycat.OnRoundEnd);

            GameModeManager.AddHook(GameModeHooks.HookPointEnd, Cards.Vanish.OnPointEnd);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, Cards.BigBoned.OnPointStart);
        }
    }
}
