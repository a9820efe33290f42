/*
 * Makes a card whose hits arc from the struck enemy on to further enemies. A Harmony patch on
 * ProjectileHit.RPCA_DoHit runs on the shooter's own client: its prefix records the hit's damage,
 * and its postfix hands that damage to OnHit. OnHit builds a chain of player ids from the first
 * target and broadcasts it by RPC. Every client then replays the chain with a short delay per
 * jump, drawing a bolt and playing a sound each time. Only the client that owns each target
 * applies the damage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    public class ChainLightning : ChaosCard
    {
        /// <summary>
        /// While this is null, the hit patch below returns without doing anything.
        /// </summary>
        public static CardInfo Card;

        public static readonly Color Bolt = new Color(0.6f, 0.85f, 1f);
        /// <summary>
        /// Maximum world distance of one jump, measured from the player hit last rather than from
        /// the first target.
        /// </summary>
        public const float Range = 10f;
        /// <summary>
        /// Jumps after the first target, so a full chain holds 5 players.
        /// </summary>
        public const int Jumps = 4;
        public const float JumpDelay = 0.07f;

        /// <summary>
        /// One material shared by every bolt, created lazily on the first call to DrawBolt.
        /// </summary>
        private static Material _material;

        protected override string GetTitle() { return "Chain Lightning"; }
        protected override string GetDescription() { return "Hits arc to the nearest enemy in sight, up to 4 times, never the same one twice."; }
        protected override GameObject GetCardArt() { return CardArt.Template<Art.ChainLightningArt>("Chain Lightning art"); }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Rare; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.ColdBlue; }
        protected override CardInfoStat[] CardStats()
        {
            return new[]
            {
                Stat("Hits", "Chain x4", true),
                Stat("ATKSPD", "+100%", true),
                Stat("Reload time", "-35%", true),
                Stat("Damage", "-30%", false),
            };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.attackSpeed = 0.5f;
            // These match the listed stats: reload 0.65 is the -35% and damage 0.7 is the -30%.
            gun.reloadTime = 0.65f;
            gun.damage = 0.7f;
        }

        // owner's client: owner's round damage on target -> jump along
        internal static void OnHit(Player owner, Player first, float damage)
        {
            // The first target is seeded into the chain so that it is never picked again.
            var chain = new List<Player> { first };
            var at = (Vector2)first.transform.position;

            for (int jump = 0; jump < Jumps; jump++)
            {
                Player next = null;
                // Starting at Range rejects anyone farther away, and each accepted candidate
                // lowers the bound, so the loop ends on the nearest one. On equal distance the
                // later player in the list wins.
                float best = Range;
                foreach (var p in PlayerManager.instance.players)
                {
                    if (p == null || p.data.dead || p.teamID == owner.teamID || chain.Contains(p)) continue;
                    float d = Vector2.Distance(at, p.transform.position);
                    if (d > best) continue;
                    // The wall check runs only after the distance test, so it only sees players
                    // who could still be the nearest.
                    if (AchooMono.BehindWall(at, p.transform.position, null)) continue;
                    best = d;
                    next = p;
                }
                // If nobody qualifies the chain stops early and may hold fewer than 5 players.
                if (next == null) break;
                chain.Add(next);
                // The next search starts from the player just added, so the lightning hops along
                // instead of spreading out from the first target.
                at = next.transform.position;
            }
            // A lone first target gives no arc, so nothing is sent.
            if (chain.Count < 2) return;

            // Player ids are sent instead of objects, and every jump carries the full damage of
            // the original hit.
            NetworkingManager.RPC(typeof(ChainLightning), nameof(RPCA_Chain), owner.playerID, chain.Select(p => p.playerID).ToArray(), damage);
        }

        [UnboundRPC]
        private static void RPCA_Chain(int ownerId, int[] ids, float damage)
        {
            var owner = PlayerManager.instance.players.FirstOrDefault(p => p != null && p.playerID == ownerId);
            // A chain needs at least two ids, the first target plus one jump.
            if (owner == null || ids == null || ids.Length < 2) return;
            // The methods are static, so the coroutine runs on the plugin instance.
            LanroRex.Instance.StartCoroutine(Chain(owner, ids, damage));
        }

        private static IEnumerator Chain(Player owner, int[] ids, float damage)
        {
            var first = PlayerManager.instance.players.FirstOrDefault(p => p != null && p.playerID == ids[0]);
            // If the first target has gone, the first bolt starts at the owner instead.
            Vector2 from = first != null ? (Vector2)first.transform.position : (Vector2)owner.transform.position;

            for (int i = 1; i < ids.Length; i++)
            {
                // The wait comes before each bolt, so with 5 ids the last bolt lands after 4 ×
                // 0.07 = 0.28 s.
                yield return new WaitForSeconds(JumpDelay);
                var target = PlayerManager.instance.players.FirstOrDefault(p => p != null && p.playerID == ids[i]);
                // A missing target is skipped without moving from, so the next bolt starts at the
                // last point that was reached.
                if (target == null) continue;

                Vector2 to = target.transform.position;
                LanroRex.Instance.StartCoroutine(DrawBolt(from, to));
                Sounds.Play(Sounds.ChainLightning, to, UnityEngine.Random.Range(0.95f, 1.05f));

                // Only the client that owns the target applies damage, so each jump hits once
                // across the network, and it never hits a dead target.
                if (target.data.view.IsMine && !target.data.dead)
                {
                    var dir = to - from;
                    // If both ends sit on the same spot, up is used so the damage vector is never
                    // zero.
                    dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector2.up;
                    target.data.healthHandler.CallTakeDamage(dir * damage, to, null, owner, true);
                }
                from = to;
            }
        }

        // a flash of raw lines: white fading to the bolt colour, jittering
        private static IEnumerator DrawBolt(Vector2 from, Vector2 to)
        {
            if (_material == null)
            {
                var probe = new GameObject("material probe");
                // The material is taken from a throwaway SpriteRenderer, then that object is
                // destroyed.
                _material = probe.AddComponent<SpriteRenderer>().sharedMaterial;
                UnityEngine.Object.Destroy(probe);
            }

            var line = new GameObject("Chain Lightning bolt").AddComponent<LineRenderer>();
            line.material = _material;
            const int points = 9;
            line.positionCount = points;
            line.sortingOrder = 57;
            var glow = Sprites.Create("Chain Lightning spark", Sprites.Circle, to, 1.2f, Bolt, 58);

            // The sideways unit vector for the jitter. If from equals to, it is zero and the bolt
            // is drawn straight.
            var side = Vector2.Perpendicular((to - from).normalized);
            const float life = 0.2f;
            // Runs for about 0.2 s of frames and stops early if the line is destroyed elsewhere.
            for (float t = 0; t < life && line != null; t += Time.deltaTime)
            {
                float fade = t / life;

                for (int i = 0; i < points; i++)
                {
                    float along = i / (float)(points - 1);
                    // Both ends stay fixed so the bolt always touches both players. The 7 inner
                    // points are scattered again each frame.
                    float jitter = (i == 0 || i == points - 1) ? 0f : UnityEngine.Random.Range(-0.45f, 0.45f);
                    line.SetPosition(i, Vector2.Lerp(from, to, along) + side * jitter);
                }

                var c = Color.Lerp(Color.white, Bolt, fade);
                // Alpha falls from 1 to 0 while the colour moves from white to Bolt.
                c.a = 1f - fade;
                line.startColor = line.endColor = c;
                line.startWidth = line.endWidth = Mathf.Lerp(0.22f, 0.05f, fade);

                if (glow != null)
                {
                    glow.color = new Color(Bolt.r, Bolt.g, Bolt.b, 0.7f * (1f - fade));
                    glow.transform.localScale = Vector3.one * Mathf.Lerp(1.2f, 2f, fade);
                }
                yield return null;
            }
            if (line != null) UnityEngine.Object.Destroy(line.gameObject);
            if (glow != null) UnityEngine.Object.Destroy(glow.gameObject);
        }
    }

    // owner's client: a round my ChainLightning held connected -> jump along
    [HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.RPCA_DoHit))]
    internal static class ChainLightningHitPatch
    {
        private static void Prefix(ProjectileHit __instance, int viewID, bool wasBlocked, out float __state)
        {
            // A value of -1 tells the postfix not to chain.
            __state = -1f;
            var owner = __instance.ownPlayer;
            if (wasBlocked || viewID == -1 || owner == null || ChainLightning.Card == null) return;
            // Only the owner's client goes on, so the chain is built and broadcast once per hit.
            if (!owner.data.view.IsMine || ChaosCard.Count(owner, ChainLightning.Card) == 0) return;

            var view = PhotonNetwork.GetPhotonView(viewID);
            var target = view != null ? view.GetComponent<Player>() : null;
            if (target == null || target.teamID == owner.teamID) return;
            // The damage is read before the original hit method runs and is passed to the postfix
            // through __state.
            __state = ImprovedShield.DamageOf(__instance, target.data);
        }

        private static void Postfix(ProjectileHit __instance, int viewID, float __state)
        {
            if (__state <= 0) return;
            // The target is looked up again after the original hit has run.
            var view = PhotonNetwork.GetPhotonView(viewID);
            var target = view != null ? view.GetComponent<Player>() : null;
            if (target != null && __instance.ownPlayer != null) ChainLightning.OnHit(__instance.ownPlayer, target, __state);
        }
    }
}
