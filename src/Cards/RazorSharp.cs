using System.Collections.Generic;
using HarmonyLib;
using LanroRex.Effects;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    // A bullet that passes within a hair of someone still cuts them: 40% of its damage per copy.
    // One cut per target per bullet, and the bullet still flies.
    public class RazorSharp : ChaosCard
    {
        public static CardInfo Card;
        /// <summary>
        /// Cut damage is bullet damage × 0.4 × copies. A 50 damage bullet with two copies cuts for
        /// 40.
        /// </summary>
        public const float Fraction = 0.4f;

        // A bullet counts as cutting someone when it passes within this many units of their body.
        public const float Reach = 1f;

        protected override string GetTitle() => "Razor Sharp";
        protected override string GetDescription() => "Bullets that barely miss an enemy still cut them for 40% damage.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.RazorSharpArt>("Razor Sharp art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Near miss", "40% dmg", true),
            Stat("ATKSPD", "+30%", true),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.attackSpeed = 1f / 1.3f;
        }

        // `hit` supplies the damage the bullet carries; its owner is captured at the shot.
        internal static void OnShot(Player player, GameObject bullet, ProjectileHit hit)
        {
            if (Count(player, Card) > 0)
                bullet.AddComponent<RazorBullet>().Init(player, hit);
        }

        // Runs on every client: the bleed and the slash sound of a cut.
        [UnboundRPC]
        static void RPCA_Cut(int targetId)
        {
            var target = PlayerManager.instance.players.Find(p => p.playerID == targetId);
            if (target != null && !target.data.dead)
            {
                target.gameObject.GetOrAddComponent<BleedEffect>().Keep(2);
                Sounds.Play(Sounds.Slash, target.transform.position, 1.5f, 0.35f);
            }
        }

        /// <summary>
        /// Sends the bleed and the sound to every client. The damage itself is sent from TryCut.
        /// </summary>
        internal static void Cut(Player target)
        {
            NetworkingManager.RPC(typeof(RazorSharp), nameof(RPCA_Cut), target.playerID);
        }
    }

    public class RazorBullet : MonoBehaviour
    {
        Player _owner;
        ProjectileHit _hit;
        Vector2 _last;
        float _damage;
        /// <summary>
        /// _near holds the targets currently within reach. _cut holds those this bullet has already
        /// cut, so each target is cut at most once.
        /// </summary>
        readonly HashSet<int> _near = new HashSet<int>();
        readonly HashSet<int> _cut = new HashSet<int>();

        internal void Init(Player owner, ProjectileHit hit)
        {
            _owner = owner;
            _hit = hit;
            _last = transform.position;
        }

        void Update()
        {
            if (_owner == null || PlayerManager.instance == null) return;
            // Damage is refreshed while the hit component exists, so OnDestroy still has the last
            // value read.
            if (_hit != null) _damage = _hit.damage;

            var now = (Vector2)transform.position;
            foreach (var target in PlayerManager.instance.players)
            {
                if (target == null || target.data.dead || target.teamID == _owner.teamID) continue;
                // The distance is measured to the path flown since the last frame, so a fast
                // bullet that passes a target within one frame still counts.
                var gap = SegmentDistance(_last, now, target.transform.position) - Thrown.BodyRadius(target);
                if (gap <= RazorSharp.Reach) _near.Add(target.playerID);
                else if (_near.Remove(target.playerID)) TryCut(target);
            }
            _last = now;
        }

        // Targets still within reach when the bullet goes away are cut too.
        void OnDestroy()
        {
            if (_owner == null || PlayerManager.instance == null) return;
            foreach (var id in _near)
            {
                var target = PlayerManager.instance.players.Find(p => p.playerID == id);
                if (target != null) TryCut(target);
            }
        }

        void TryCut(Player target)
        {
            // The cut is marked before the dead and blocking checks, so passing a blocking target
            // uses up that target's cut.
            if (Hit.Contains(target.playerID) || !_cut.Add(target.playerID)
                || target.data.dead || target.data.block.IsBlocking()) return;

            // With zero copies left the multiplier stays at 1.
            var damage = _damage * RazorSharp.Fraction * Mathf.Max(1, ChaosCard.Count(_owner, RazorSharp.Card));
            // Nothing is sent while no damage has been read.
            if (damage <= 0f) return;
            LanroRex.Log.LogInfo($"Razor Sharp: player {_owner.playerID}'s bullet cut player {target.playerID} for {damage:F0}");
            // Sent to all clients as a downward vector whose length is the cut damage.
            target.data.view.RPC("RPCA_SendTakeDamage", RpcTarget.All,
                Vector2.down * damage, (Vector2)target.transform.position, true, _owner.playerID);
            RazorSharp.Cut(target);
        }

        static float SegmentDistance(Vector2 a, Vector2 b, Vector2 p)
        {
            var d = b - a;
            // t is clamped to 0..1 to stay on the segment, and a bullet that didn't move uses its
            // start point. For a (0,0), b (4,0) and p (2,1), t is 0.5 and the distance is 1.
            var t = d.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(p - a, d) / d.sqrMagnitude) : 0f;
            return Vector2.Distance(p, a + d * t);
        }

        /// <summary>
        /// Filled by the hit patch. Players this bullet struck directly are never cut by it.
        /// </summary>
        internal readonly HashSet<int> Hit = new HashSet<int>();
    }

    // `__instance` is the bullet hitting (it carries its owner as `ownPlayer`); `target` is the
    // player it landed on. A bullet that hit only a wall reports viewID -1.
    [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal static class RazorSharpHitPatch
    {
        private static void Postfix(ProjectileHit __instance, int viewID)
        {
            var bullet = __instance.GetComponent<RazorBullet>();
            if (bullet == null || viewID == -1) return;
            var view = Photon.Pun.PhotonNetwork.GetPhotonView(viewID);
            var target = view != null ? view.GetComponent<Player>() : null;
            // Recorded whether or not the hit was blocked, and even for a teammate.
            if (target != null) bullet.Hit.Add(target.playerID);
        }
    }
}
