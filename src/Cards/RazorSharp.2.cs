/*
 * Defines the Razor Sharp card, whose bullets cut enemies they pass close to without hitting.
 * OnShot attaches RazorBullet to a holder's bullet; each frame the bullet measures how close its
 * path since the last frame came to every enemy, and when it leaves an enemy's range, or is
 * destroyed while still near, it deals a share of its damage once. A Harmony postfix on
 * ProjectileHit.RPCA_DoHit records real hits so those players are not cut too. Each cut also
 * broadcasts RPCA_Cut, which makes the target bleed and plays a slash on every machine.
 */
using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    public class RazorSharp : ChaosCard
    {
        public static CardInfo Card;
        /// <summary>
        /// Share of the bullet's damage that one copy of the card makes a cut deal.
        /// </summary>
        public const float Fraction = 0.4f;
        /// <summary>
        /// Largest gap, in world units, between the bullet's path and the body's edge that still
        /// counts as near.
        /// </summary>
        public const float Reach = 1f;
        protected override string GetTitle() => "Razor Sharp";
        protected override string GetDescription() => "Bullets that barely miss an enemy still cut them for 40% damage.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.RazorSharpArt>("Razor Sharp art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;
        protected override CardInfoStat[] CardStats() => new[] {
            Stat("Near miss", "40% dmg", true), Stat("ATKSPD", "+30%", true) };
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // 1/1.3, the multiplier shown as +30% ATKSPD.
            gun.attackSpeed = 1f / 1.3f;
        }

        internal static void OnShot(Player player, GameObject bullet, ProjectileHit hit)
        {
            if (ChaosCard.Count(player, Card) > 0) { bullet.AddComponent<RazorBullet>().Init(player, hit); }
        }

        [UnboundRPC]
        private static void RPCA_Cut(int targetId)
        {
            var target = PlayerManager.instance.players.Find(p => p.playerID == targetId);
            // Targets missing or already dead on this machine get neither bleed nor sound.
            if (target == null || target.data.dead) { return; }
            target.gameObject.GetOrAddComponent<BleedEffect>().Keep(2);
            Sounds.Play(Sounds.Slash, target.transform.position, 1.5f, 0.35f);
        }

        /// <summary>Every machine makes the target bleed and plays the slash.</summary>
        internal static void Cut(Player target) => NetworkingManager.RPC(typeof(RazorSharp), nameof(RPCA_Cut), target.playerID);
    }

    /// <summary>
    /// Tracks enemies whose body the bullet's path passes within Reach of; once the bullet
    /// leaves that range, or is destroyed, each such enemy is cut once.
    /// </summary>
    public class RazorBullet : MonoBehaviour
    {
        /// <summary>
        /// Player IDs this bullet actually hit, filled by RazorSharpHitPatch; these are never cut.
        /// </summary>
        internal readonly HashSet<int> Hit = new HashSet<int>();
        /// <summary>
        /// Enemies the path is currently within Reach of.
        /// </summary>
        private readonly HashSet<int> _near = new HashSet<int>();
        /// <summary>
        /// Enemies already cut, so each is cut at most once per bullet.
        /// </summary>
        private readonly HashSet<int> _cut = new HashSet<int>();
        private Player _owner;
        private ProjectileHit _hit;
        private Vector2 _last;
        private float _damage;

        internal void Init(Player owner, ProjectileHit hit) { _owner = owner; _hit = hit; _last = transform.position; }

        private void Update()
        {
            if (_owner == null || PlayerManager.instance == null) { return; }
            // Refreshed each frame while ProjectileHit exists, so a cut uses the last damage seen.
            if (_hit != null) { _damage = _hit.damage; }
            var now = (Vector2)transform.position;
            foreach (var target in PlayerManager.instance.players)
            {
                if (target == null || target.data.dead || target.teamID == _owner.teamID) { continue; }
                // Distance from the path to the edge of the body.
                var near = SegmentDistance(_last, now, target.transform.position) - Effects.Thrown.BodyRadius(target) <= Reach;
                if (near) { _near.Add(target.playerID); }
                else if (_near.Remove(target.playerID)) { TryCut(target); }
            }
            _last = now;
        }

        private void OnDestroy()
        {
            if (_owner == null || PlayerManager.instance == null) { return; }
            // Enemies still in range when the bullet is destroyed are cut now.
            foreach (var id in _near)
            {
                var target = PlayerManager.instance.players.Find(p => p.playerID == id);
                if (target != null) { TryCut(target); }
            }
        }

        private void TryCut(Player target)
        {
            // Connected hits deal their own damage.
            if (Hit.Contains(target.playerID) || !_cut.Add(target.playerID)
                || target.data.dead || target.data.block.IsBlocking()) { return; }
            // Example: a 55-damage bullet from a player with two copies cuts for 55 × 0.4 × 2 =
            // 44; Max(1, ...) keeps at least one copy's share.
            var amount = _damage * RazorSharp.Fraction
                * Mathf.Max(1, ChaosCard.Count(_owner, RazorSharp.Card));
            // Zero or negative damage sends nothing.
            if (amount <= 0f) { return; }
            LanroRex.Log.LogInfo($"Razor Sharp: player {_owner.playerID}'s bullet cut " +
                $"player {target.playerID} for {amount:F0}");
            // The damage goes to every machine as a downward vector, credited to the bullet's
            // owner.
            target.data.view.RPC(nameof(HealthHandler.RPCA_SendTakeDamage), RpcTarget.All,
                Vector2.down * amount, (Vector2)target.transform.position, true, _owner.playerID);
            RazorSharp.Cut(target);
        }

        private static float SegmentDistance(Vector2 a, Vector2 b, Vector2 p)
        {
            var ab = b - a;
            // Projects p onto the segment and clamps to its ends; a zero-length segment measures
            // from a. Example: a (0,0), b (4,0), p (2,3) gives t 0.5, closest point (2,0),
            // distance 3.
            var t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return Vector2.Distance(p, a + ab * t);
        }
    }

    /// <summary>
    /// Records who a bullet actually hit, so those players are not cut as well.
    /// </summary>
    [HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.RPCA_DoHit))]
    internal static class RazorSharpHitPatch
    {
        private static void Postfix(ProjectileHit __instance, int viewID)
        {
            var bullet = __instance.GetComponent<RazorBullet>();
            // Only bullets carrying RazorBullet record hits, and a viewID of -1 is not looked up.
            if (bullet == null || viewID == -1) { return; }
            var view = PhotonNetwork.GetPhotonView(viewID);
            var target = view != null ? view.GetComponent<Player>() : null;
            // A hit recorded after the bullet already cut that player does not undo the cut.
            if (target != null) { bullet.Hit.Add(target.playerID); }
        }
    }
}
