/*
 * Gives the holder a card that finishes off enemies their bullets bring below a quarter of max
 * health, and rewards each kill or execution with a full heal and a timed shield. A Harmony patch
 * on HealthHandler.DoDamage records the victim's health before each hit and passes it to
 * AfterDamage afterwards. Only the victim's own machine decides whether to execute, and it then
 * broadcasts RPCA_Execute. Each machine that runs that RPC deals the finishing damage if the hit
 * did not already kill, rewards the attacker through SoulHarvesterMono, and plays the one-second
 * SoulFlight animation. The static Executing set and the LastSent times are shared by all players
 * and keyed by player ID.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.Networking;
using UnityEngine;
using LanroRex.Effects;

namespace LanroRex.Cards
{
    public class SoulHarvester : ChaosCard
    {
        public static CardInfo Card;

        public static readonly Color Soul = new Color(0.40f, 1f, 0.85f);
        public static readonly Color Purple = new Color(0.55f, 0.20f, 0.85f);
        /// <summary>
        /// Fraction of max health. With 100 max health, a hit that leaves the victim under 25
        /// health triggers an execution.
        /// </summary>
        public const float Threshold = 0.25f;
        /// <summary>
        /// Shield size as a fraction of the attacker's own max health, lasting ShieldTime seconds.
        /// </summary>
        public const float ShieldShare = 0.5f;
        public const float ShieldTime = 10f;

        /// <summary>
        /// Victims whose finishing damage is being dealt right now. It stops that damage, which
        /// runs through the patched DoDamage again, from starting a second execution.
        /// </summary>
        private static readonly HashSet<int> Executing = new HashSet<int>();
        /// <summary>
        /// Time.time of the last execution announced for each victim ID, used to drop
        /// near-simultaneous hits.
        /// </summary>
        private static readonly Dictionary<int, float> LastSent = new Dictionary<int, float>();

        protected override string GetTitle() => "Soul Harvester";
        protected override string GetDescription() => "Your bullets kill enemies under 25% HP. " +
            "Their souls heal you to full and shield you for 10s. Shields stack.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.SoulHarvesterArt>("Soul Harvester art");
        protected override CardInfo.Rarity GetRarity() => ModdedRarity("Epic", CardInfo.Rarity.Rare);
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;
        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Damage", "+65%", true),
            Stat("Lifesteal", "+50%", true),
            Stat("Execute", "<25% HP", true),
            Stat("Soul shield", "50% HP", true),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // Matches the card's +65% damage and +50% lifesteal lines.
            gun.damage = 1.65f;
            statModifiers.lifeSteal = 0.5f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // GetOrAddComponent keeps a single harvester component no matter how many copies are
            // added.
            player.gameObject.GetOrAddComponent<SoulHarvesterMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // The component is removed only when Count reports at most one copy, so dropping one
            // of several copies leaves it in place.
            if (Count(player, Card) <= 1) Object.Destroy(player.GetComponent<SoulHarvesterMono>());
        }

        internal static bool IsExecuting(Player player) =>
            player != null && Executing.Contains(player.playerID);

        // Called right after a hit deals damage, by the HealthHandler.DoDamage patch.
        internal static void AfterDamage(Player victim, Player attacker, Vector2 position, float healthBefore)
        {
            // Ignores self-hits, team hits and anything not on the victim's owning machine, so one
            // machine announces each execution.
            if (victim == null || attacker == null || !victim.data.view.IsMine
                || victim.teamID == attacker.teamID)
                return;
            if (attacker.GetComponent<SoulHarvesterMono>() == null || Executing.Contains(victim.playerID))
                return;

            var data = victim.data;
            bool killed = healthBefore > 0f && data.health <= 0f;
            // The prefix stores 0 for a victim that was already dead. A hit that empties health
            // counts as a kill. Otherwise the victim must be alive and under the threshold: max
            // 100 with 20 left goes on, 30 left returns.
            if (healthBefore <= 0f || (!killed && (data.dead || data.health >= data.maxHealth * Threshold))) return;

            // Two shotguns can hit together — one execution per victim, with the
            // second allowed if the ANNOUNCEMENT is lost (half a second later).
            if (LastSent.TryGetValue(victim.playerID, out float sent) && Time.time - sent < 0.5f) return;
            // The time is recorded before the RPC is sent, so a second pellet arriving in the same
            // frame sees it and stops.
            LastSent[victim.playerID] = Time.time;

            NetworkingManager.RPC(typeof(SoulHarvester), nameof(RPCA_Execute),
                victim.playerID, attacker.playerID, position, killed);
        }

        [UnboundRPC]
        private static void RPCA_Execute(int victimId, int attackerId, Vector2 position, bool killed)
        {
            Player victim = PlayerManager.instance.players.Find(p => p.playerID == victimId);
            Player attacker = PlayerManager.instance.players.Find(p => p.playerID == attackerId);
            if (victim == null || attacker == null) return;
            // Captured before the finishing damage so the animation starts where the victim stood.
            Vector2 from = victim.transform.position;

            // Deal well over the remaining health, so the execution always kills.
            if (!killed && !victim.data.dead)
            {
                // The try/finally removes the ID even if DoDamage throws, so later hits on this
                // victim are not ignored for good.
                Executing.Add(victimId);
                try
                {
                    // Roughly ten times the remaining health: 20 health left gives 210 damage.
                    float damage = (victim.data.health + 1f) * 10f;
                    Gun gun = attacker.data.weaponHandler.gun;
                    victim.data.healthHandler.DoDamage(
                        Vector2.up * damage, from, Purple,
                        gun != null ? gun.gameObject : null, attacker, false, true, true);
                }
                finally { Executing.Remove(victimId); }
            }

            var harvester = attacker.GetComponent<SoulHarvesterMono>();
            // Runs on every machine, so each copy of the attacker gets the heal and the shield.
            if (harvester != null) harvester.Reward();
            // A static method cannot start a coroutine itself, so it borrows the plugin instance.
            LanroRex.Instance.StartCoroutine(SoulFlight(from, attacker,
                killed ? "HARVESTED" : "EXECUTED"));
        }

        /// <summary>
        /// Over one second, the word and a skull rise and fade at the victim's spot while a glowing
        /// soul arcs to the attacker.
        /// </summary>
        private static IEnumerator SoulFlight(Vector2 from, Player attacker, string word)
        {
            var text = WorldText.Create("Soul Harvester text", Loc.T(word), from + Vector2.up * 2.2f, Purple, 0.12f,
                101, TextAnchor.MiddleCenter);
            var skull = Sprites.Create("Soul Harvester skull", CardArt.Sprite("skull"), from + Vector2.up * 1.2f,
                1.2f, Color.white, 100);
            var soul = Sprites.Create("Soul Harvester soul", Sprites.Circle, from, 0.8f, Soul, 99);
            var halo = Sprites.Create("Soul Harvester soul halo", Sprites.Circle, from, 1.8f,
                new Color(Soul.r, Soul.g, Soul.b, 0.3f), 98);
            // Random sideways bend for the arc, 4 units long, chosen once per flight.
            Vector2 side = Random.insideUnitCircle.normalized * 4f;
            for (float t = 0f; t < 1f; t += Time.deltaTime)
            {
                float pop = Mathf.Clamp01(t / 0.15f);
                // Grows in over the first 0.15 s with a damped wobble that dies out quickly.
                text.transform.localScale = Vector3.one * pop
                    * (1f + 0.3f * Mathf.Exp(-8f * t) * Mathf.Sin(30f * t));
                // Stays opaque until t = 0.7, then fades linearly to zero at t = 1.
                float a = 1f - Mathf.Clamp01((t - 0.7f) / 0.3f);
                text.color = new Color(Purple.r, Purple.g, Purple.b, a);
                skull.color = new Color(1f, 1f, 1f, a);
                skull.transform.position = from + Vector2.up * (1.2f + 0.6f * t);

                float p = Mathf.Clamp01(t / 0.6f);
                // Tracks the attacker's current position each frame and falls back to the start
                // point if the attacker is gone.
                Vector2 to = attacker != null ? (Vector2)attacker.transform.position : from;
                Vector2 control = (from + to) / 2f + side + Vector2.up * 2f;
                // Quadratic Bezier from the victim through the control point to the attacker,
                // reaching it at t = 0.6, after which the soul and halo are hidden.
                Vector2 pos = Vector2.Lerp(Vector2.Lerp(from, control, p), Vector2.Lerp(control, to, p), p);
                bool inFlight = p < 1f;
                soul.enabled = halo.enabled = inFlight;
                soul.transform.position = halo.transform.position = pos;
                halo.transform.localScale = Vector3.one * (1.8f + 0.3f * Mathf.Sin(t * 30f));
                yield return null;
            }
            // All four objects are destroyed together once the loop passes one second.
            Object.Destroy(text.gameObject);
            Object.Destroy(skull.gameObject);
            Object.Destroy(soul.gameObject);
            Object.Destroy(halo.gameObject);
        }
    }

    public class SoulHarvesterMono : MonoBehaviour
    {
        internal void Reward()
        {
            Player player = GetComponent<Player>();
            // The shield is sized from max health before the heal: 100 max health gives a 50-point
            // shield for 10 s.
            ShieldMono.Of(player).AddTimed(player.data.maxHealth * SoulHarvester.ShieldShare, SoulHarvester.ShieldTime);
            player.data.health = player.data.maxHealth;
        }
    }

    [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.DoDamage))]
    internal static class SoulHarvesterDamagePatch
    {
        /// <summary>
        /// Harmony passes __state from the prefix to the postfix. It holds the health before
        /// damage, or 0 when there is no CharacterData or the character is dead.
        /// </summary>
        private static void Prefix(HealthHandler __instance, out float __state)
        {
            CharacterData data = __instance.GetComponent<CharacterData>();
            __state = data != null && !data.dead ? data.health : 0f;
        }

        private static void Postfix(HealthHandler __instance, Vector2 position, Player damagingPlayer, float __state)
        {
            // Environmental damage with no damaging player never triggers an execution.
            if (damagingPlayer == null) return;
            SoulHarvester.AfterDamage(__instance.GetComponent<Player>(), damagingPlayer, position, __state);
        }
    }
}
