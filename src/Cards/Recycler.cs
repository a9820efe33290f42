using System;
using HarmonyLib;
using LanroRex.Effects;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    // Each bullet refunds the ammo it cost, the moment it hits someone. Magazine full: nothing
    // happens. Bullets that hit a wall or never land cost ammo just like any other card's.
    public class Recycler : ChaosCard
    {
        public static CardInfo Card;
        public const float Chance = 1f;

        /// <summary>
        /// Kept apart from Punchy Bullets' 13, which keys its rolls on the same bullet seed.
        /// </summary>
        private const int Salt = 12;

        /// <summary>
        /// Writes the private magazine count directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<GunAmmo, int> CurrentAmmo =
            AccessTools.FieldRefAccess<GunAmmo, int>("currentAmmo");
        // Updates the shown bullets after a refund.
        private static readonly Action<GunAmmo, bool> SetActiveBullets =
            AccessTools.MethodDelegate<Action<GunAmmo, bool>>(
                AccessTools.Method(typeof(GunAmmo), "SetActiveBullets"));

        protected override string GetTitle() => "Recycler";
        protected override string GetDescription() => "Bullets that hit an enemy give the ammo back.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.RecyclerArt>("Recycler art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.PoisonGreen;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Ammo back on hit", "100%", true),
            Stat("Bounces", "+2", true),
            Stat("Bullet speed", "+25%", true),
            Stat("Reload time", "+25%", false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.reflects = 2;
            gun.projectileSpeed = 1.25f;
            gun.reloadTime = 1.25f;
        }

        // A bullet of the shooter's hit an enemy; one roll per copy of the card.
        internal static void OnEnemyHit(Player shooter, Player target, ProjectileHit bullet)
        {
            var count = Count(shooter, Card);
            if (count == 0) return;

            var seed = bullet.GetComponent<BulletSeed>();
            if (seed == null) return;

            var wins = false;
            // Each copy rolls with its own key, 1000 apart. Copy 1 against player 2 uses 12 + 194
            // + 1000 = 1206. The loop stops at the first win.
            for (var i = 0; i < count && !wins; i++)
                wins = SharedRandom.Roll(seed.Seed, Salt + 97 * target.playerID + 1000 * i) < Chance;

            var gun = shooter.data.weaponHandler.gun;
            var ammo = gun.GetComponentInChildren<GunAmmo>();
            // There is no refund mid-reload or when the magazine is already at its maximum, so a
            // refund never overfills it.
            if (!wins || ammo == null || gun.isReloading || CurrentAmmo(ammo) >= Revolver.MaxAmmo(ammo)) return;

            // A hit refunds one round; extra copies only add chances to win it.
            CurrentAmmo(ammo) += 1;
            SetActiveBullets(ammo, false);
        }
    }

    // Only the shooter's own client refunds ammo, and only for unblocked hits on an enemy.
    [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal static class RecyclerHitPatch
    {
        private static void Postfix(ProjectileHit __instance, int viewID, bool wasBlocked)
        {
            var shooter = __instance.ownPlayer;
            // Other clients stop here, so the refund runs only on the client that owns the
            // shooter's view.
            if (wasBlocked || viewID == -1 || shooter == null || !shooter.data.view.IsMine)
                return;
            // Exits early for shooters without the card, before the view lookup.
            if (ChaosCard.Count(shooter, Recycler.Card) == 0) return;

            var view = Photon.Pun.PhotonNetwork.GetPhotonView(viewID);
            var target = view != null ? view.GetComponent<Player>() : null;
            if (target != null && target.teamID != shooter.teamID)
                Recycler.OnEnemyHit(shooter, target, __instance);
        }
    }
}
