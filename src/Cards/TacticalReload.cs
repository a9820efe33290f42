/*
 * Adds 15% damage and a per-fight budget of shortened reloads. OnAddCard attaches
 * TacticalReloadMono and fills its charges, and OnPointStart refills every such component. A
 * Harmony prefix on GunAmmo.Update speeds up a running reload on the owner's client while charges
 * remain, marking it as Boosting. A postfix on ReloadAmmo ends the boost and spends one charge.
 */
using System.Collections;
using HarmonyLib;
using LanroRex.Art;
using LanroRex.Effects;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;

namespace LanroRex.Cards
{
    public class TacticalReload : ChaosCard
    {
        public static CardInfo Card;

        public const int Reloads = 3; // per point
        public const float TimeShare = 0.3f;

        protected override string GetTitle() => "Tactical Reload";

        protected override string GetDescription() => "Your first 3 reloads of every fight are 70% faster.";

        protected override GameObject GetCardArt() => CardArt.Template<TacticalReloadArt>("Tactical Reload art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;

        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("First 3 reloads", "-70% time", true),
            Stat("Damage", "+15%", true)
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.damage = 1.15f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            player.gameObject.GetOrAddComponent<TacticalReloadMono>().Refill();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // The component is removed only when at most one copy is counted, so dropping one of
            // several copies keeps the budget.
            if (Count(player, Card) <= 1)
            {
                Object.Destroy(player.GetComponent<TacticalReloadMono>());
            }
        }

        // Refill at point start.
        internal static IEnumerator OnPointStart(IGameModeHandler gm)
        {
            // Every boosted player in the scene is refilled, whatever their owner.
            var components = Object.FindObjectsOfType<TacticalReloadMono>();
            foreach (var mono in components)
            {
                mono.Refill();
            }
            yield break;
        }
    }

    public class TacticalReloadMono : MonoBehaviour
    {
        /// <summary>
        /// Left counts the boosted reloads still available this point; Boosting marks a reload that
        /// has started drawing on them.
        /// </summary>
        internal int Left;
        internal bool Boosting;

        internal void Refill()
        {
            var player = GetComponent<Player>();
            // Gives 3 charges per copy, and never fewer than 3 even if the count reads 0; two
            // copies give 6.
            Left = TacticalReload.Reloads * Mathf.Max(1, ChaosCard.Count(player, TacticalReload.Card));
            // Clearing Boosting here means a reload cut off by the point ending is not charged.
            Boosting = false;
        }
    }

    [HarmonyPatch(typeof(GunAmmo), "Update")]
    internal static class TacticalReloadSpeedPatch
    {
        private static readonly AccessTools.FieldRef<GunAmmo, float> Counter = AccessTools.FieldRefAccess<GunAmmo, float>("reloadCounter");
        private static readonly AccessTools.FieldRef<GunAmmo, Gun> GunOf = AccessTools.FieldRefAccess<GunAmmo, Gun>("gun");
        private static readonly System.Func<GunAmmo, float> ReloadTime =
            AccessTools.MethodDelegate<System.Func<GunAmmo, float>>(AccessTools.Method(typeof(GunAmmo), "ReloadTime"));

        private static void Prefix(GunAmmo __instance)
        {
            Gun gun = GunOf(__instance);
            // The prefix only acts on a running reload of the locally owned gun.
            if (gun == null || !gun.isReloading || gun.player == null || !gun.player.data.view.IsMine)
            {
                return; // remote players feel their owner's reload, not this
            }
            var mono = gun.player.GetComponent<TacticalReloadMono>();
            // A reload that already began boosting runs to its end even if no charges remain; a
            // new reload needs Left above 0.
            if (mono == null || (!mono.Boosting && mono.Left <= 0))
            {
                return;
            }
            mono.Boosting = true;

            // The ratio is clamped so the pull can't rush a reload past a floor.
            float boost = 1f / TacticalReload.TimeShare; // 3.33
            if (Guardrails.MinReloadTime > 0f)
            {
                // The boost is capped so the effective time stays at or above the floor. A 1.0 s
                // reload with a 0.5 s floor gives min(2, 3.33) = 2. A 0.4 s reload gives 0.8,
                // clamped up to 1, which means no extra drain.
                boost = Mathf.Clamp(ReloadTime(__instance) / Guardrails.MinReloadTime, 1f, boost);
            }
            // Takes an extra deltaTime × (boost − 1) off reloadCounter each frame; with the full
            // 3.33 boost that is 2.33 extra frames' worth.
            Counter(__instance) -= TimeHandler.deltaTime * (boost - 1f);
        }
    }

    [HarmonyPatch(typeof(GunAmmo), "ReloadAmmo")]
    internal static class TacticalReloadDonePatch
    {
        private static void Postfix(GunAmmo __instance)
        {
            Gun gun = __instance.GetComponentInParent<Gun>();
            var mono = gun != null && gun.player != null ? gun.player.GetComponent<TacticalReloadMono>() : null;
            if (mono != null && mono.Boosting)
            {
                mono.Boosting = false;
                // The charge is spent only for a reload that was boosted; Max keeps Left from
                // going below 0.
                mono.Left = Mathf.Max(0, mono.Left - 1);
            }
        }
    }
}
