/*
 * Defines a card that raises attack speed and ammo, and a ShrinkEffect that shrinks the hit enemy.
 * A Harmony postfix on ProjectileHit.RPCA_DoHit applies the effect when the shooter holds the
 * card, the hit was not blocked, and the target is another living player. It has no ownership
 * check, so it runs on every client that gets the RPC. ShrinkEffect multiplies size and damage by
 * 0.7 and counts down 4 seconds; a new hit resets the countdown to 4.
 */
using LanroRex.Art;
using ModdingUtils.MonoBehaviours;
using UnityEngine;

namespace LanroRex.Cards
{
    public class ShrinkRay : ChaosCard
    {
        public static CardInfo Card;
        public const float Multiplier = 0.7f;
        public const float Duration = 4f;

        protected override string GetTitle() => "Shrink Ray";
        protected override string GetDescription() => "Your hits shrink enemies. Small enemies hit softer.";
        protected override GameObject GetCardArt() => CardArt.Template<ShrinkRayArt>("Shrink Ray art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.ColdBlue;

        protected override CardInfoStat[] CardStats() => new[]
        {
            ChaosCard.Stat("Enemy size", "-30%", positive: true),
            ChaosCard.Stat("Enemy dmg", "-30%", positive: true),
            ChaosCard.Stat("Duration", "4s", positive: true),
            ChaosCard.Stat("ATKSPD", "+50%", positive: true),
            ChaosCard.Stat("Ammo", "+5", positive: true)
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
            CharacterStatModifiers statModifiers)
        {
            // A multiplier of 2/3 shows as "+50%" attack speed, since 1 / (2/3) = 1.5.
            gun.attackSpeed = 2f / 3f;
            gun.ammo = 5;
        }
    }

    /// <summary>
    /// Status on the hit enemy: smaller and weaker for a few seconds. Every
    /// new hit refreshes the countdown.
    /// </summary>
    public class ShrinkEffect : ReversibleEffect
    {
        public override void OnAwake()
        {
            // 0.7 is the "-30%" size and damage in the stats.
            characterStatModifiersModifier.sizeMultiplier_mult = ShrinkRay.Multiplier;
            gunStatModifier.damage_mult = ShrinkRay.Multiplier;
        }

        /// <summary>
        /// This starts at zero; Apply calls Refresh right after adding the component, because an
        /// OnUpdate at zero would destroy the effect.
        /// </summary>
        private float _timeLeft;

        public void Refresh()
        {
            _timeLeft = ShrinkRay.Duration;
        }

        public override void OnUpdate()
        {
            // The effect calls its own Destroy once the time runs out.
            _timeLeft -= Time.deltaTime;
            if (_timeLeft <= 0f)
            {
                Destroy();
            }
        }

        public static void Apply(Player target)
        {
            var mono = target.gameObject.GetComponent<ShrinkEffect>() ??
                       target.gameObject.AddComponent<ShrinkEffect>();
            mono.Refresh();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal static class ShrinkRayHitPatch
    {
        private static void Postfix(ProjectileHit __instance, int viewID, bool wasBlocked)
        {
            // Skips blocked hits, misses (viewID -1), and shooters whose card count is zero.
            if (wasBlocked || viewID == -1 || ChaosCard.Count(__instance.ownPlayer, ShrinkRay.Card) == 0)
            {
                return;
            }
            var view = Photon.Pun.PhotonNetwork.GetPhotonView(viewID);
            var target = view != null ? view.GetComponent<Player>() : null;
            // There is no team check here; only the shooter and dead players are excluded.
            if (target != null && target != __instance.ownPlayer && !target.data.dead)
            {
                ShrinkEffect.Apply(target);
            }
        }
    }
}
