/*
 * BepInEx entry point for a ROUNDS card pack. Awake publishes the plugin instance and logger and
 * applies every Harmony patch in the assembly before anything else runs. Start then builds each
 * card class, storing the finished card in that class's static Card field, and registers a few of
 * them as hidden. It reads config values into static switches on helper classes and adds helper
 * components to the plugin's GameObject. Last, it wires static methods of cards and helpers to
 * UnboundLib's game, round, point, pick and battle hooks. Config values are read once here, so any
 * setting edited later takes effect only on the next launch.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using LanroRex.Cards;
using LanroRex.Effects;
using ModdingUtils.Utils;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnityEngine;

namespace LanroRex
{
    /// <summary>
    /// Hard dependencies stop BepInEx from loading this plugin unless those plugins are installed,
    /// and make them load first. The soft dependency only affects load order when that plugin is
    /// present; the game runs without it.
    /// </summary>
    [BepInDependency("com.willis.rounds.unbound")]
    [BepInDependency("pykess.rounds.plugins.moddingutils")]
    [BepInDependency("root.rarity.lib")]
    [BepInDependency("root.cardtheme.lib")]
    [BepInDependency("com.CrazyCoders.Rounds.RarityBundle")]
    [BepInDependency("com.teltelin.rounds.hazards")]
    [BepInDependency("com.yourname.rounds.statreveal", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(ModId, ModName, Version)]
    [BepInProcess("Rounds.exe")]
    public class LanroRex : BaseUnityPlugin
    {
        /// <summary>
        /// ModId is both the BepInEx plugin GUID and the Harmony instance id used in Awake. BepInEx
        /// names this plugin's config file after the GUID, so changing the value also starts a
        /// fresh config file.
        /// </summary>
        public const string ModId = "com.teltelin.rounds.chaos";
        public const string ModName = "LanroRex";
        /// <summary>
        /// Version string reported to BepInEx through the BepInPlugin attribute.
        /// </summary>
        public const string Version = "2.9.0";

        /// <summary>
        /// Name credited in the UnboundLib credits registered at the start of Start.
        /// </summary>
        public const string CardModName = "Teltelin";

        /// <summary>
        /// Set in Awake and null before it, so any static code reading Instance must run after the
        /// plugin has woken.
        /// </summary>
        public static LanroRex Instance { get; private set; }
        /// <summary>
        /// Holds the plugin's BepInEx logger, assigned in Awake, so static card and helper code can
        /// log without a plugin reference.
        /// </summary>
        internal static ManualLogSource Log { get; private set; }

        // Read from the config in Start().
        internal static float MinBlockCooldown { get; private set; } = 1.2f;
        // Read from the config in Start().
        internal static bool ChainCCImmunity { get; private set; } = true;

        /// <summary>
        /// Unity calls Awake before Start, so the Harmony patches below are active before any card
        /// is built or any hook is registered.
        /// </summary>
        private void Awake()
        {
            // Instance and Log are assigned before PatchAll, so patch code that runs during
            // patching can already use them.
            Instance = this;
            Log = Logger;
            // PatchAll scans this assembly for Harmony patch classes and applies all of them under
            // the ModId instance.
            new Harmony(ModId).PatchAll();
        }

        /// <summary>
        /// Runs once after Awake. Card building, config binding, component setup and hook
        /// registration all happen here, and each hook method is registered exactly once.
        /// </summary>
        private void Start()
        {
            // The three trailing empty arrays leave the credits with no extra entries beyond the
            // mod name and author.
            Unbound.RegisterCredits(ModName, new[] { CardModName }, new string[] { }, new string[] { });

            // Info.Location is the path of this plugin's DLL, so its directory is where the sound
            // files are looked for. Loading runs as a coroutine on this plugin, so it may still be
            // in progress while the cards below are built.
            StartCoroutine(Sounds.LoadAll(Path.GetDirectoryName(Info.Location)));

            // Each BuildCard call hands a callback that stores the built card in the class's
            // static Card field, which other code uses to test or give that card. The field stays
            // unset until UnboundLib invokes the callback.
            CustomCard.BuildCard<RussianRoulette>(card => RussianRoulette.Card = card);
            CustomCard.BuildCard<DiscoRounds>(card => DiscoRounds.Card = card);
            CustomCard.BuildCard<Earthquake>(card => Earthquake.Card = card);
            CustomCard.BuildCard<ShieldOMatic>(card => ShieldOMatic.Card = card);
            CustomCard.BuildCard<Copycat>(card => Copycat.Card = card);
            CustomCard.BuildCard<SniperBullets>(card => SniperBullets.Card = card);
            CustomCard.BuildCard<ShrinkRay>(card => ShrinkRay.Card = card);
            CustomCard.BuildCard<Vanish>(card => Vanish.Card = card);
            CustomCard.BuildCard<BigBoned>(card => BigBoned.Card = card);
            CustomCard.BuildCard<Snowball>(card => Snowball.Card = card);
            CustomCard.BuildCard<KegLauncher>(card => KegLauncher.Card = card);
            CustomCard.BuildCard<CoinFlip>(card => CoinFlip.Card = card);
            CustomCard.BuildCard<Flashbang>(card => Flashbang.Card = card);
            CustomCard.BuildCard<GravityDome>(card => GravityDome.Card = card);
            CustomCard.BuildCard<SilverBullet>(card => SilverBullet.Card = card);
            CustomCard.BuildCard<Momentum>(card => Momentum.Card = card);
            CustomCard.BuildCard<BubbleShield>(card => BubbleShield.Card = card);
            CustomCard.BuildCard<Landmines>(card => Landmines.Card = card);
            CustomCard.BuildCard<DeepWounds>(card => DeepWounds.Card = card);
            CustomCard.BuildCard<BatSwarm>(card => BatSwarm.Card = card);
            CustomCard.BuildCard<StrengthInNumbers>(card => StrengthInNumbers.Card = card);
            CustomCard.BuildCard<MeatBag>(card => MeatBag.Card = card);
            CustomCard.BuildCard<Ninja>(card => Ninja.Card = card);
            CustomCard.BuildCard<TrollRegeneration>(card => TrollRegeneration.Card = card);
            CustomCard.BuildCard<PunchyBullets>(card => PunchyBullets.Card = card);
            CustomCard.BuildCard<HotPotato>(card => HotPotato.Card = card);
            CustomCard.BuildCard<SecondWind>(card => SecondWind.Card = card);
            CustomCard.BuildCard<DoubleTap>(card => DoubleTap.Card = card);
            CustomCard.BuildCard<SugarRush>(card => SugarRush.Card = card);
            CustomCard.BuildCard<BigMag>(card => BigMag.Card = card);
            CustomCard.BuildCard<IronWill>(card => IronWill.Card = card);
            CustomCard.BuildCard<GiantSlayer>(card => GiantSlayer.Card = card);
            CustomCard.BuildCard<RollTheDice>(card => RollTheDice.Card = card);
            CustomCard.BuildCard<PunchingGlove>(card => PunchingGlove.Card = card);
            CustomCard.BuildCard<Kamehameha>(card => Kamehameha.Card = card);
            CustomCard.BuildCard<FireUp>(card => FireUp.Card = card);
            CustomCard.BuildCard<Underdog>(card => Underdog.Card = card);
            CustomCard.BuildCard<CurseOfFamine>(card => CurseOfFamine.Card = card);
            CustomCard.BuildCard<CurseOfStone>(card => CurseOfStone.Card = card);
            CustomCard.BuildCard<CurseOfWeakness>(card => CurseOfWeakness.Card = card);
            CustomCard.BuildCard<CurseOfFlesh>(card => CurseOfFlesh.Card = card);
            CustomCard.BuildCard<CurseOfRust>(card => CurseOfRust.Card = card);
            CustomCard.BuildCard<CurseOfOblivion>(card => CurseOfOblivion.Card = card);
            CustomCard.BuildCard<CurseOfChains>(card => CurseOfChains.Card = card);
            CustomCard.BuildCard<CurseOfSilence>(card => CurseOfSilence.Card = card);
            CustomCard.BuildCard<CurseOfAgony>(card => CurseOfAgony.Card = card);
            CustomCard.BuildCard<CurseOfHubris>(card => CurseOfHubris.Card = card);
            CustomCard.BuildCard<TaxCollector>(card => TaxCollector.Card = card);
            CustomCard.BuildCard<LastStand>(card => LastStand.Card = card);
            CustomCard.BuildCard<MysteryBox>(card => MysteryBox.Card = card);
            CustomCard.BuildCard<Recycler>(card => Recycler.Card = card);
            CustomCard.BuildCard<LuckyClover>(card => LuckyClover.Card = card);
            CustomCard.BuildCard<PrecisionShooter>(card => PrecisionShooter.Card = card);
            CustomCard.BuildCard<TortoiseShell>(card => TortoiseShell.Card = card);
            CustomCard.BuildCard<LightBlessed>(card => LightBlessed.Card = card);
            CustomCard.BuildCard<GamblersMag>(card => GamblersMag.Card = card);
            CustomCard.BuildCard<ConcussionGrenade>(card => ConcussionGrenade.Card = card);
            CustomCard.BuildCard<ActualShotgun>(card => ActualShotgun.Card = card);
            CustomCard.BuildCard<SprayAndPray>(card => SprayAndPray.Card = card);
            CustomCard.BuildCard<CheapShot>(card => CheapShot.Card = card);
            CustomCard.BuildCard<MainCharacterSyndrome>(card => MainCharacterSyndrome.Card = card);
            CustomCard.BuildCard<Hustler>(card => Hustler.Card = card);
            CustomCard.BuildCard<DeadOrAlive>(card => DeadOrAlive.Card = card);
            CustomCard.BuildCard<ApexPredator>(card => ApexPredator.Card = card);
            CustomCard.BuildCard<Nuke>(card => Nuke.Card = card);
            CustomCard.BuildCard<ItRainsItPours>(card => ItRainsItPours.Card = card);
            CustomCard.BuildCard<Achoo>(card => Achoo.Card = card);
            CustomCard.BuildCard<Rock>(card => Rock.Card = card);
            CustomCard.BuildCard<UnholyPact>(card => UnholyPact.Card = card);
            CustomCard.BuildCard<SoulHarvester>(card => SoulHarvester.Card = card);
            CustomCard.BuildCard<SpringBoots>(card => SpringBoots.Card = card);
            CustomCard.BuildCard<Tailwind>(card => Tailwind.Card = card);
            CustomCard.BuildCard<HeavyRounds>(card => HeavyRounds.Card = card);
            CustomCard.BuildCard<Featherweight>(card => Featherweight.Card = card);
            CustomCard.BuildCard<Heavyweight>(card => Heavyweight.Card = card);
            CustomCard.BuildCard<Leech>(card => Leech.Card = card);
            CustomCard.BuildCard<Sun>(card => Sun.Card = card);
            CustomCard.BuildCard<RubberGun>(card => RubberGun.Card = card);
            CustomCard.BuildCard<MightySmall>(card => MightySmall.Card = card);
            CustomCard.BuildCard<Premeditation>(card => Premeditation.Card = card);
            CustomCard.BuildCard<Adrenaline>(card => Adrenaline.Card = card);
            CustomCard.BuildCard<Bully>(card => Bully.Card = card);
            CustomCard.BuildCard<TrashToTreasure>(card => TrashToTreasure.Card = card);
            CustomCard.BuildCard<GlassCannon>(card => GlassCannon.Card = card);
            CustomCard.BuildCard<Bunker>(card => Bunker.Card = card);
            CustomCard.BuildCard<OrbOfLesserDefense>(card => OrbOfLesserDefense.Card = card);
            CustomCard.BuildCard<Railgun>(card => Railgun.Card = card);
            CustomCard.BuildCard<Overclock>(card => Overclock.Card = card);
            CustomCard.BuildCard<TooMuchCoffee>(card => TooMuchCoffee.Card = card);
            CustomCard.BuildCard<OversizedGun>(card => OversizedGun.Card = card);
            CustomCard.BuildCard<Parkour>(card => Parkour.Card = card);
            CustomCard.BuildCard<CaneMagazine>(card => CaneMagazine.Card = card);
            CustomCard.BuildCard<OneIsEnough>(card => OneIsEnough.Card = card);
            // Besides storing the card, this registers it with ModdingUtils as hidden, which keeps
            // it out of the normal draw pool while code can still give it to a player.
            CustomCard.BuildCard<ClusterBang>(card => { ClusterBang.Card = card; ModdingUtils.Utils.Cards.instance.AddHiddenCard(card); });
            CustomCard.BuildCard<SurpriseDelivery>(card => SurpriseDelivery.Card = card);
            CustomCard.BuildCard<Bandages>(card => Bandages.Card = card);
            CustomCard.BuildCard<Haymaker>(card => Haymaker.Card = card);
            CustomCard.BuildCard<Uzi>(card => Uzi.Card = card);
            CustomCard.BuildCard<Revolver>(card => Revolver.Card = card);
            CustomCard.BuildCard<BlockThis>(card => BlockThis.Card = card);
            CustomCard.BuildCard<DenialOfDeath>(card => DenialOfDeath.Card = card);
            CustomCard.BuildCard<PointBlank>(card => PointBlank.Card = card);
            CustomCard.BuildCard<QuickAsTheWind>(card => QuickAsTheWind.Card = card);
            CustomCard.BuildCard<TimingMaster>(card => TimingMaster.Card = card);
            CustomCard.BuildCard<ShapeMatters>(card => ShapeMatters.Card = card);
            CustomCard.BuildCard<Cannibalism>(card => Cannibalism.Card = card);
            CustomCard.BuildCard<HotBarrel>(card => HotBarrel.Card = card);
            CustomCard.BuildCard<Reflexes>(card => Reflexes.Card = card);
            CustomCard.BuildCard<SupersonicBullets>(card => SupersonicBullets.Card = card);
            CustomCard.BuildCard<Shrapnel>(card => Shrapnel.Card = card);
            CustomCard.BuildCard<CallOfTheVoid>(card => CallOfTheVoid.Card = card);
            CustomCard.BuildCard<HeartOfDarkness>(card => HeartOfDarkness.Card = card);
            CustomCard.BuildCard<ChaosEngine>(card => ChaosEngine.Card = card);
            CustomCard.BuildCard<TacticalReload>(card => TacticalReload.Card = card);
            CustomCard.BuildCard<LittleSister>(card => LittleSister.Card = card);
            CustomCard.BuildCard<RainBullets>(card => RainBullets.Card = card);
            CustomCard.BuildCard<MotherEarth>(card => MotherEarth.Card = card);
            CustomCard.BuildCard<TrickUpYourSleeve>(card => TrickUpYourSleeve.Card = card);
            CustomCard.BuildCard<ImprovedShield>(card => ImprovedShield.Card = card);
            CustomCard.BuildCard<ChainLightning>(card => ChainLightning.Card = card);
            CustomCard.BuildCard<UnnervingPresence>(card => UnnervingPresence.Card = card);
            CustomCard.BuildCard<Wraparound>(card => Wraparound.Card = card);
            CustomCard.BuildCard<DeathAndDecay>(card => DeathAndDecay.Card = card);
            CustomCard.BuildCard<ChooseYourFate>(card => ChooseYourFate.Card = card);
            // Both Register calls run once, here in Start, after their cards' BuildCard calls have
            // been issued. Keep them below those calls if moving card registration around.
            ChooseYourFate.Register();
            ChaosEngine.Register();
            CustomCard.BuildCard<TwistOfFate>(card => TwistOfFate.Card = card);
            CustomCard.BuildCard<SecretIngredient>(card => SecretIngredient.Card = card);
            CustomCard.BuildCard<BetterCallSaul>(card => BetterCallSaul.Card = card);
            CustomCard.BuildCard<BulletproofVest>(card => BulletproofVest.Card = card);
            CustomCard.BuildCard<HitAndRun>(card => HitAndRun.Card = card);
            CustomCard.BuildCard<StreetSmart>(card => StreetSmart.Card = card);
            CustomCard.BuildCard<Thorns>(card => Thorns.Card = card);
            CustomCard.BuildCard<FrostGrenade>(card => FrostGrenade.Card = card);
            CustomCard.BuildCard<OneMore>(card => OneMore.Card = card);
            CustomCard.BuildCard<RazorSharp>(card => RazorSharp.Card = card);
            CustomCard.BuildCard<MagicTrick>(card => MagicTrick.Card = card);
            CustomCard.BuildCard<Berserker>(card => Berserker.Card = card);
            CustomCard.BuildCard<Jetpack>(card => Jetpack.Card = card);
            CustomCard.BuildCard<Chicken>(card => Chicken.Card = card);
            CustomCard.BuildCard<Exoskeleton>(card => Exoskeleton.Card = card);
            CustomCard.BuildCard<Flamethrower>(card => Flamethrower.Card = card);
            CustomCard.BuildCard<RichPeopleProblems>(card => RichPeopleProblems.Card = card);
            CustomCard.BuildCard<KetamineBullets>(card => KetamineBullets.Card = card);
            CustomCard.BuildCard<Trampoline>(card => Trampoline.Card = card);
            CustomCard.BuildCard<SafetyGoggles>(card => SafetyGoggles.Card = card);
            CustomCard.BuildCard<StoppingPower>(card => StoppingPower.Card = card);
            CustomCard.BuildCard<MarkedTarget>(card => MarkedTarget.Card = card);
            CustomCard.BuildCard<Sidearm>(card => Sidearm.Card = card);
            CustomCard.BuildCard<PogoStick>(card => PogoStick.Card = card);
            CustomCard.BuildCard<LongBarrel>(card => LongBarrel.Card = card);
            CustomCard.BuildCard<Boomerang>(card => Boomerang.Card = card);
            CustomCard.BuildCard<Puppeteer>(card => Puppeteer.Card = card);
            // From here through BorrowedTime, every card is both stored and registered as hidden,
            // so none of them is offered in a normal pick.
            CustomCard.BuildCard<Zoomies>(card => { Zoomies.Card = card; ModdingUtils.Utils.Cards.instance.AddHiddenCard(card); });
            CustomCard.BuildCard<Jackpot>(card => { Jackpot.Card = card; ModdingUtils.Utils.Cards.instance.AddHiddenCard(card); });
            CustomCard.BuildCard<Singularity>(card => { Singularity.Card = card; ModdingUtils.Utils.Cards.instance.AddHiddenCard(card); });
            CustomCard.BuildCard<BulletStop>(card => { BulletStop.Card = card; ModdingUtils.Utils.Cards.instance.AddHiddenCard(card); });
            CustomCard.BuildCard<Boxer>(card => { Boxer.Card = card; ModdingUtils.Utils.Cards.instance.AddHiddenCard(card); });
            CustomCard.BuildCard<DemolitionExpert>(card => { DemolitionExpert.Card = card; ModdingUtils.Utils.Cards.instance.AddHiddenCard(card); });
            CustomCard.BuildCard<Kingpin>(card => { Kingpin.Card = card; ModdingUtils.Utils.Cards.instance.AddHiddenCard(card); });
            CustomCard.BuildCard<AncientTurtle>(card => { AncientTurtle.Card = card; ModdingUtils.Utils.Cards.instance.AddHiddenCard(card); });
            CustomCard.BuildCard<David>(card => { David.Card = card; ModdingUtils.Utils.Cards.instance.AddHiddenCard(card); });
            CustomCard.BuildCard<BorrowedTime>(card => { BorrowedTime.Card = card; ModdingUtils.Utils.Cards.instance.AddHiddenCard(card); });

            // Passes the plugin's config file to Loc so it can bind its own entries alongside the
            // ones below.
            Loc.Bind(Config);

            // Added to the plugin's own GameObject, so it lives as long as the plugin does.
            gameObject.AddComponent<LanguageToggle>();

            // Copies the config value into a static switch once; HealthTicks reads the switch, not
            // the config entry.
            HealthTicks.Enabled = Config.Bind("General", "HealthBarTicks", true,
                "Health bars get a thin black line every 100 HP and a thick one every 1000, like in LoL. "
                + "Only changes what you see.").Value;
            // A scale of 1 keeps the game's size; the value is copied once into a static on
            // HealthTicks.
            HealthTicks.BarScale = Config.Bind("General", "HealthBarScale", 1f,
                "Health bars are drawn this many times bigger (1 = the game's size). Only changes what you see.").Value;

            // Stored in the MinBlockCooldown property so other code can read the configured value.
            MinBlockCooldown = Config.Bind("Gameplay", "MinBlockCooldown", 1.2f,
                "Block cooldown can't go below this many seconds, whatever cards (from any pack) lower it. "
                + "A block lasts 0.3 s, so lower values allow near-permanent blocking. 0 = no limit. "
                + "Online, the host's value is used for everyone.").Value;
            // Mathf.Max clamps negative settings to zero. For example, a config value of -0.5
            // gives a floor of 0, the same as the documented 0 for no limit, while 1.2 passes
            // through unchanged.
            BlockCooldownFloor.Floor = Mathf.Max(0f, MinBlockCooldown);
            // BlockCooldownFloor.OnGameStart runs at the start of every game, using the Floor set
            // just above.
            GameModeManager.AddHook(GameModeHooks.HookGameStart, BlockCooldownFloor.OnGameStart);

            ChainCCImmunity = Config.Bind("Gameplay", "ChainCCImmunity", true,
                "A player who spent 4 of the last 7 seconds stunned, silenced or blinded becomes immune to "
                + "those for 3 seconds, and the ones on them end. Covers every card from every pack. "
                + "Online, the host's value is used for everyone.").Value;
            // The ChainCC component below is added whether or not this flag is on, so the flag,
            // not the component's presence, decides whether chain immunity applies.
            ChainCC.Enabled = ChainCCImmunity;
            gameObject.AddComponent<ChainCC>();
            // ChainCC gets both a game-start hook here and a point-start hook a few steps below.
            GameModeManager.AddHook(GameModeHooks.HookGameStart, ChainCC.OnGameStart);

            // Guardrails binds its own config entries, then gets a ticking component and a
            // game-start hook.
            Guardrails.Bind(Config);
            gameObject.AddComponent<GuardrailsTicker>();
            GameModeManager.AddHook(GameModeHooks.HookGameStart, Guardrails.OnGameStart);
            // ChainCC's point-start hook is registered here, separately from its game-start hook
            // above.
            GameModeManager.AddHook(GameModeHooks.HookPointStart, ChainCC.OnPointStart);

            // Testing only: F9 removes all cards, F10 spawns a usable dummy, F11 spawns a bot.
            // Off by default, so it is a no-op in a normal game and multiplayer.
            if (Config.Bind("Testing", "SandboxTestKeys", false,
                "Sandbox only: F1 opens the card menu (left-click a card to get it), F2 plays a pick phase, "
                + "F9 removes your cards, F10 spawns a very tanky dummy (100,000 HP), Shift+F10 a dummy with "
                + "your max HP, F11 spawns a bot.").Value)
            {
                // Only added when the testing config entry is on; with the default of false, no
                // test keys exist in the game.
                gameObject.AddComponent<TestTools>();
            }

            // From here on, each card or helper gets static methods on the game phases it needs.
            // Several classes use a pair of hooks, for example a point-start setup with a
            // point-end cleanup.
            GameModeManager.AddHook(GameModeHooks.HookRoundEnd, RoundBonus.OnRoundEnd);
            GameModeManager.AddHook(GameModeHooks.HookGameEnd, RoundBonus.OnGameEnd);
            // UnholyPact only reacts when a point ends.
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, UnholyPact.OnPointEnd);
            // DenialOfDeath registers a point-start and a point-end method around each point.
            GameModeManager.AddHook(GameModeHooks.HookPointStart, DenialOfDeath.OnPointStart);
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, DenialOfDeath.OnPointEnd);
            // BorrowedTime's point-end counterpart is registered a few lines below, after
            // MarkedTarget's point-start hook.
            GameModeManager.AddHook(GameModeHooks.HookPointStart, BorrowedTime.OnPointStart);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, MarkedTarget.OnPointStart);
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, BorrowedTime.OnPointEnd);
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, Cannibalism.OnPointEnd);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, ShieldMono.OnPointStart);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, Exoskeleton.OnPointStart);
            // Copycat gets a game-start hook here and a pick-end hook in the pick-phase group
            // below.
            GameModeManager.AddHook(GameModeHooks.HookGameStart, Copycat.OnGameStart);
            // Curses has hooks on game start, pick end, round end and round start, spread through
            // this list.
            GameModeManager.AddHook(GameModeHooks.HookGameStart, Curses.OnGameStart);
            // FireUp and Underdog each hook game start, point end and point start; FireUp also
            // hooks round start.
            GameModeManager.AddHook(GameModeHooks.HookGameStart, FireUp.OnGameStart);
            GameModeManager.AddHook(GameModeHooks.HookGameStart, Underdog.OnGameStart);
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, FireUp.OnPointEnd);
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, Underdog.OnPointEnd);
            GameModeManager.AddHook(GameModeHooks.HookRoundStart, FireUp.OnRoundStart);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, Underdog.OnPointStart);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, FireUp.OnPointStart);
            // Point-start hooks for several cards follow; each runs at the start of every point,
            // not once per round.
            GameModeManager.AddHook(GameModeHooks.HookPointStart, BubbleShield.OnPointStart);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, Landmines.OnPointStart);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, DeathAndDecay.OnPointStart);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, MotherEarth.OnPointStart);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, DeepWounds.OnPointStart);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, BulletproofVest.OnPointStart);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, FrostGrenade.OnPointStart);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, OneMore.OnPointStart);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, Trampoline.OnPointStart);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, Chicken.OnPointStart);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, Flamethrower.OnPointStart);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, Boomerang.OnPointStart);
            // Pick-end hooks run after a pick phase finishes, when players' new cards are already
            // chosen.
            GameModeManager.AddHook(GameModeHooks.HookPickEnd, Curses.OnPickEnd);
            // ChaosEngine hooks pick end, game start and pick start, on top of the Register call
            // made during card setup.
            GameModeManager.AddHook(GameModeHooks.HookPickEnd, ChaosEngine.OnPickEnd);
            GameModeManager.AddHook(GameModeHooks.HookGameStart, ChaosEngine.OnGameStart);
            GameModeManager.AddHook(GameModeHooks.HookPickStart, ChaosEngine.OnPickStart);
            GameModeManager.AddHook(GameModeHooks.HookPickEnd, MysteryBox.OnPickEnd);
            // Combos has only a pick-end hook.
            GameModeManager.AddHook(GameModeHooks.HookPickEnd, Combos.OnPickEnd);
            GameModeManager.AddHook(GameModeHooks.HookPickEnd, Copycat.OnPickEnd);
            GameModeManager.AddHook(GameModeHooks.HookPickEnd, RichPeopleProblems.OnPickEnd);
            GameModeManager.AddHook(GameModeHooks.HookPickEnd, MainCharacterSyndrome.OnPickEnd);
            GameModeManager.AddHook(GameModeHooks.HookPickEnd, Hustler.OnPickEnd);
            GameModeManager.AddHook(GameModeHooks.HookPickEnd, BetterCallSaul.OnPickEnd);
            GameModeManager.AddHook(GameModeHooks.HookGameStart, Hustler.OnGameStart);
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, MainCharacterSyndrome.OnPointEnd);
            // Kingpin uses five hooks: point end, pick start, pick end, battle start and game
            // start.
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, Kingpin.OnPointEnd);
            GameModeManager.AddHook(GameModeHooks.HookPickStart, Kingpin.OnPickStart);
            GameModeManager.AddHook(GameModeHooks.HookPickEnd, Kingpin.OnPickEnd);
            GameModeManager.AddHook(GameModeHooks.HookBattleStart, Kingpin.OnBattleStart);
            GameModeManager.AddHook(GameModeHooks.HookGameStart, Kingpin.OnGameStart);
            GameModeManager.AddHook(GameModeHooks.HookGameStart, MainCharacterSyndrome.OnGameStart);
            // Round-end and round-start hooks follow, for Curses and several cards that act once
            // per round.
            GameModeManager.AddHook(GameModeHooks.HookRoundEnd, Curses.OnRoundEnd);
            GameModeManager.AddHook(GameModeHooks.HookRoundStart, Curses.OnRoundStart);
            GameModeManager.AddHook(GameModeHooks.HookRoundStart, CurseOfWeakness.OnRoundStart);
            GameModeManager.AddHook(GameModeHooks.HookRoundStart, CoinFlip.OnRoundStart);
            GameModeManager.AddHook(GameModeHooks.HookRoundStart, RollTheDice.OnRoundStart);
            GameModeManager.AddHook(GameModeHooks.HookRoundStart, StrengthInNumbers.OnRoundStart);
            GameModeManager.AddHook(GameModeHooks.HookRoundStart, Kamehameha.OnRoundStart);
            // Vanish only reacts when a point ends.
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, Vanish.OnPointEnd);
            // Battle-start hooks for HeartOfDarkness and CurseOfAgony.
            GameModeManager.AddHook(GameModeHooks.HookBattleStart, HeartOfDarkness.OnBattleStart);
            GameModeManager.AddHook(GameModeHooks.HookBattleStart, CurseOfAgony.OnBattleStart);
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, CurseOfAgony.OnPointEnd);
            // CurseOfAgony's point-end method is also registered on game end, so the same cleanup
            // runs when a game finishes.
            GameModeManager.AddHook(GameModeHooks.HookGameEnd, CurseOfAgony.OnPointEnd);
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, HeartOfDarkness.OnPointEnd);
            // HeartOfDarkness reuses its point-end method on game end in the same way.
            GameModeManager.AddHook(GameModeHooks.HookGameEnd, HeartOfDarkness.OnPointEnd);
            // More point-start hooks follow; TrashToTreasure also gets a round-start hook further
            // down.
            GameModeManager.AddHook(GameModeHooks.HookPointStart, BigBoned.OnPointStart);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, Premeditation.OnPointStart);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, Reflexes.OnPointStart);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, TacticalReload.OnPointStart);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, TrashToTreasure.OnPointStart);
            // Singularity's point-end method runs on both point end and game end.
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, Singularity.OnPointEnd);
            GameModeManager.AddHook(GameModeHooks.HookGameEnd, Singularity.OnPointEnd);
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, SurpriseDelivery.OnPointEnd);
            // DemolitionExpert pairs a point-start hook with a point-end method that is also
            // registered on game end.
            GameModeManager.AddHook(GameModeHooks.HookPointStart, DemolitionExpert.OnPointStart);
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, DemolitionExpert.OnPointEnd);
            GameModeManager.AddHook(GameModeHooks.HookGameEnd, DemolitionExpert.OnPointEnd);
            // SurpriseDelivery's point-end method is registered on game end as well as on point
            // end.
            GameModeManager.AddHook(GameModeHooks.HookGameEnd, SurpriseDelivery.OnPointEnd);
            GameModeManager.AddHook(GameModeHooks.HookRoundStart, TrashToTreasure.OnRoundStart);
            // HotPotato hooks point start, and its point-end method runs on both point end and
            // game end.
            GameModeManager.AddHook(GameModeHooks.HookPointStart, HotPotato.OnPointStart);
            // SugarRush acts only at battle start.
            GameModeManager.AddHook(GameModeHooks.HookBattleStart, SugarRush.OnBattleStart);
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, HotPotato.OnPointEnd);
            GameModeManager.AddHook(GameModeHooks.HookGameEnd, HotPotato.OnPointEnd);
            // TaxCollector hooks game start and round start.
            GameModeManager.AddHook(GameModeHooks.HookGameStart, TaxCollector.OnGameStart);
            GameModeManager.AddHook(GameModeHooks.HookRoundStart, TaxCollector.OnRoundStart);
            // LastStand only needs point start.
            GameModeManager.AddHook(GameModeHooks.HookPointStart, LastStand.OnPointStart);
            // MysteryBox also has a pick-end hook in the pick-phase group above.
            GameModeManager.AddHook(GameModeHooks.HookGameStart, MysteryBox.OnGameStart);
            GameModeManager.AddHook(GameModeHooks.HookGameStart, ChooseYourFate.OnGameStart);
            GameModeManager.AddHook(GameModeHooks.HookGameStart, TwistOfFate.OnGameStart);
            // PrecisionShooter acts only at battle start.
            GameModeManager.AddHook(GameModeHooks.HookBattleStart, PrecisionShooter.OnBattleStart);
            // DeadOrAlive's point-end method is also registered on game end a few lines below.
            GameModeManager.AddHook(GameModeHooks.HookPointStart, DeadOrAlive.OnPointStart);
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, DeadOrAlive.OnPointEnd);
            // ApexPredator hooks game start here and round start below.
            GameModeManager.AddHook(GameModeHooks.HookGameStart, ApexPredator.OnGameStart);
            GameModeManager.AddHook(GameModeHooks.HookGameStart, Nuke.OnGameStart);
            // ItRainsItPours hooks game start and battle start, and its point-end method also runs
            // on game end.
            GameModeManager.AddHook(GameModeHooks.HookGameStart, ItRainsItPours.OnGameStart);
            GameModeManager.AddHook(GameModeHooks.HookBattleStart, ItRainsItPours.OnBattleStart);
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, ItRainsItPours.OnPointEnd);
            GameModeManager.AddHook(GameModeHooks.HookGameEnd, ItRainsItPours.OnPointEnd);
            // NukeFlash has only a game-end hook; Nuke itself hooks game start above.
            GameModeManager.AddHook(GameModeHooks.HookGameEnd, NukeFlash.OnGameEnd);
            GameModeManager.AddHook(GameModeHooks.HookRoundStart, ApexPredator.OnRoundStart);
            GameModeManager.AddHook(GameModeHooks.HookGameEnd, DeadOrAlive.OnPointEnd);
            // Puppeteer hooks four phases: game start, pick start, battle start and point end.
            GameModeManager.AddHook(GameModeHooks.HookGameStart, Puppeteer.OnGameStart);
            GameModeManager.AddHook(GameModeHooks.HookPickStart, Puppeteer.OnPickStart);
            GameModeManager.AddHook(GameModeHooks.HookBattleStart, Puppeteer.OnBattleStart);
            // Registered last; hooks are added only once, here in Start.
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, Puppeteer.OnPointEnd);
        }
    }
}
