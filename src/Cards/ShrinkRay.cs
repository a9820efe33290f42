/*
 * Makes hits from a card holder's bullets shrink the player who is hit and weaken that player's
 * gun damage for a few seconds. A Harmony postfix on ProjectileHit.RPCA_DoHit checks that the
 * shooter holds the card and that the hit landed on another living player. ShrinkEffect.Apply then
 * adds or refreshes a single ShrinkEffect on the target, whose reversible modifiers stay in place
 * until its timer runs out.
 */
using LanroRex.Art;
using ModdingUtils.MonoBehaviours;
using Photon.Pun;
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards
{
    public class ShrinkRay : ChaosCard
    {
        public static CardInfo Card;

        public const float SizeMultiplier = 0.85f;
        public const float DamageMultiplier = 0.7f;
        public const float Duration = 4f;

        protected override string GetTitle() => "Shrink Ray";

        protected override string GetDescription() => "Your hits shrink enemies. Small enemies hit softer.";

        protected override GameObject GetCardArt() => CardArt.Template<ShrinkRayArt>("Shrink Ray art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;

        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.ColdBlue;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Enemy size", "-15%", true), Stat("Enemy dmg", "-30%", true),
            Stat("Duration", "4s", true), Stat("ATKSPD", "+100%", true),
            Stat("Bullet speed", "+100%", true), Stat("Damage", "-50%", false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.attackSpeed = 0.5f;
            gun.projectileSpeed = 2f;
            gun.damage = 0.5f;
        }
    }

    // Lives on the target, not the shooter. Further hits just refresh it.
    public class ShrinkEffect : ReversibleEffect
    {
        private float _timeLeft;

        public override void OnAwake()
        {
            // Size is multiplied by 0.85 and gun damage by 0.7. Because Apply reuses an existing
            // component, repeat hits never compound these to 0.7225 or lower.
            characterStatModifiersModifier.sizeMultiplier_mult = ShrinkRay.SizeMultiplier;
            gunStatModifier.damage_mult = ShrinkRay.DamageMultiplier;
        }

        public void Refresh()
        {
            _timeLeft = ShrinkRay.Duration;
        }

        public override void OnUpdate()
        {
            // Each hit resets the timer to 4 seconds, so hits at 0s and 3s keep the effect until
            // 7s.
            _timeLeft -= Time.deltaTime;
            if (_timeLeft <= 0f)
            {
                Destroy();
            }
        }

        public static void Apply(Player target)
        {
            (target.gameObject.GetComponent<ShrinkEffect>() ?? target.gameObject.AddComponent<ShrinkEffect>()).Refresh();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal static class ShrinkRayHitPatch
    {
        private static void Postfix(ProjectileHit __instance, int viewID, bool wasBlocked)
        {
            // Blocked hits, hits that name no PhotonView (viewID -1) and shooters without the card
            // are ignored.
            if (wasBlocked || viewID == -1 || ChaosCard.Count(__instance.ownPlayer, ShrinkRay.Card) == 0)
            {
                return;
            }

            PhotonView view = PhotonNetwork.GetPhotonView(viewID);
            Player target = view != null ? view.GetComponent<Player>() : null;
            // Hits on the shooter and on already dead players are skipped.
            if (target != null && target != __instance.ownPlayer && !target.data.dead)
            {
                ShrinkEffect.Apply(target);
            }
        }
    }
}
