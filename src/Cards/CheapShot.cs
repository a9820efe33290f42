/*
 * Makes a card that silences enemies hit by its holder's bullets. A Harmony postfix on
 * ProjectileHit.RPCA_DoHit runs on every client. Only the client that owns a hit, living,
 * non-allied target calls OnHit. OnHit applies a per-target cooldown and then sends
 * RPCA_AddSilence to all clients.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;

namespace LanroRex.Cards
{
    public class CheapShot : ChaosCard
    {
        public static CardInfo Card;

        public const float SilenceTime = 2f;
        public const float Cooldown = 4f;

        // when each player may be silenced again
        private static readonly Dictionary<int, float> ReadyAt = new Dictionary<int, float>();

        protected override string GetTitle() { return "Cheap Shot"; }
        protected override string GetDescription() { return "Your hits silence: no shooting or blocking. Once every 4s per enemy."; }
        protected override GameObject GetCardArt() { return CardArt.Template<Art.CheapShotArt>("Cheap Shot art"); }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Rare; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DestructiveRed; }
        protected override CardInfoStat[] CardStats()
        {
            return new[]
            {
                Stat("Silence", "2s", true),
                Stat("Speed", "+50%", true),
                Stat("Bullet speed", "+50%", true),
                Stat("Damage", "-10%", false),
            };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // These multipliers match the listed +50% bullet speed, -10% damage and +50% speed.
            gun.projectileSpeed = 1.5f;
            gun.damage = 0.9f;
            statModifiers.movementSpeed = 1.5f;
        }

        // target's client: my owner just hit the target - maybe silence them
        internal static void OnHit(Player target)
        {
            // Example: a silence at 10 s sets readyAt to 14. A hit at 13 is ignored and a hit at
            // 14 silences again. The silence itself lasts 2 of those 4 s.
            if (ReadyAt.TryGetValue(target.playerID, out var readyAt) && Time.time < readyAt) return;

            ReadyAt[target.playerID] = Time.time + Cooldown;
            // The RPC goes through the target's own view to every client.
            target.data.view.RPC("RPCA_AddSilence", RpcTarget.All, SilenceTime);
        }
    }

    // target's client: a round my CheapShot landed
    [HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.RPCA_DoHit))]
    internal static class CheapShotHitPatch
    {
        private static void Postfix(ProjectileHit __instance, int viewID, bool wasBlocked)
        {
            var owner = __instance.ownPlayer;
            if (wasBlocked || viewID == -1 || owner == null || ChaosCard.Count(owner, CheapShot.Card) == 0) return;

            var view = PhotonNetwork.GetPhotonView(viewID);
            var target = view != null ? view.GetComponent<Player>() : null;
            // Only the target's owner calls OnHit, so the cooldown is kept on that one client per
            // target.
            if (target != null && target.teamID != owner.teamID && target.data.view.IsMine && !target.data.dead)
                CheapShot.OnHit(target);
        }
    }
}
