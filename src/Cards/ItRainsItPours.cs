using System.Collections;
using System.Collections.Generic;
using ModdingUtils.Extensions;
using LanroRex.Art;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;

namespace LanroRex.Cards
{
    public class ItRainsItPours : ChaosCard
    {
        public static CardInfo Card;

        public const float StartDelay = 2f;

        /// <summary>Share of max HP lost per second in the weather.</summary>
        public const float AcidPerSecond = 0.12f;
        /// <summary>
        /// Damage comes in 0.25 s ticks. Lava takes 6.25% of max HP per tick and acid 3%: 6.25 and
        /// 3 on 100 HP.
        /// </summary>
        public const float LavaPerSecond = 0.25f;

        public const float BurnLinger = 3f;

        /// <summary>Damage is applied per tick, not per frame, so it lands the same at any framerate.</summary>
        public const float Tick = 0.25f;

        /// <summary>Lava starts at the ground and climbs.</summary>
        public const float LavaRiseSpeed = 2.2f;
        /// <summary>
        /// A fraction of screen height. 0.7 stops the lava at 70% of the way up.
        /// </summary>
        public const float LavaTop = 0.7f; // of screen height above the ground

        public static readonly Color Acid = new Color(0.35f, 1f, 0.25f);
        public static readonly Color Lava = new Color(1f, 0.35f, 0.05f);

        /// <summary>
        /// Per player id. It is cleared only at game start, so the acid-lava cycle continues across
        /// points.
        /// </summary>
        private static readonly Dictionary<int, int> PointsPlayed = new Dictionary<int, int>();
        /// <summary>
        /// Every live weather object. All of them are destroyed at point end, at battle start and
        /// at game start.
        /// </summary>
        private static readonly List<GameObject> Active = new List<GameObject>();

        protected override string GetTitle() => "It rains, it pours!";

        protected override string GetDescription()
            => "The weather changes every fight: acid rain, then rising lava, then acid again. Only you are immune.";

        protected override GameObject GetCardArt() => CardArt.Template<ItRainsItPoursArt>("It rains, it pours art");

        protected override CardInfo.Rarity GetRarity() => ChaosCard.ModdedRarity("Legendary", CardInfo.Rarity.Rare);
        protected override CardThemeColor.CardThemeColorType GetTheme() => ChaosCard.GoldTheme;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Speed", "+50%", local: true),
            Stat("Revive", "+1", local: true),
            Stat("Acid rain", "12% HP/s", local: true),
            Stat("Lava rise", "25% HP/s", local: true),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            statModifiers.movementSpeed = 1.5f;
            statModifiers.respawns = 1;
        }

        internal static IEnumerator OnGameStart(IGameModeHandler gm)
        {
            PointsPlayed.Clear();
            Clear();
            yield break;
        }

        // Waited until battle start so every pick is settled before anyone is treated as a vulnerable holder.
        internal static IEnumerator OnBattleStart(IGameModeHandler gm)
        {
            // Cleared first so weather left from sandbox adds or the last point doesn't double up.
            Clear();
            foreach (var player in PlayerManager.instance.players)
                if (Count(player, Card) > 0) StartNext(player);
            yield break;
        }

        /// <summary>Acid, lava, acid again. The count survives a point, so holding the card is what carries the order on.</summary>
        internal static void StartNext(Player player)
        {
            PointsPlayed.TryGetValue(player.playerID, out var played);
            PointsPlayed[player.playerID] = played + 1;
            // Uses the count before incrementing: point 0 brings acid, 1 lava, 2 acid.
            var lava = played % 2 == 1;

            LanroRex.Log.LogInfo($"It rains, it pours: player {player.playerID} brings {(lava ? "lava" : "acid rain")}");
            var go = new GameObject("It rains, it pours weather");
            go.AddComponent<WeatherMono>().Init(player, lava);
            Active.Add(go);
        }

        // In the sandbox there is no battle start, so the weather starts once the card is added, at most once
        // per player.
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Skips a player who already has weather running. The start is delayed two frames.
            if (TestTools.InSandbox && !Active.Exists(go => go != null && go.GetComponent<WeatherMono>().Owner == player))
                LanroRex.Instance.ExecuteAfterFrames(2, () => StartNext(player));
        }

        internal static IEnumerator OnPointEnd(IGameModeHandler gm)
        {
            Clear();
            yield break;
        }

        private static void Clear()
        {
            // Null entries are skipped, since Unity may already have destroyed some of these
            // objects.
            foreach (var go in Active) if (go != null) Object.Destroy(go);
            Active.Clear();
        }
    }
}
