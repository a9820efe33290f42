/*
 * Adds a card that slows enemies hit by the holder's bullets. A Harmony postfix on
 * ProjectileHit.RPCA_DoHit runs on each machine that processes the hit. For unblocked hits on a
 * living opponent, it adds or refreshes a StoppingPowerSlow component, a ModdingUtils
 * ReversibleEffect that scales movement speed and counts down its own timer.
 */
using HarmonyLib;
using Photon.Pun;
using ModdingUtils.MonoBehaviours;
using UnboundLib.Cards;
using UnboundLib.Networking;
using UnityEngine;
using LanroRex.Effects;

namespace LanroRex.Cards
{
    public class StoppingPower : ChaosCard
    {
        public static CardInfo Card;
        /// <summary>
        /// Movement speed is multiplied by 0.75, which is the 25% slow shown on the card.
        /// </summary>
        public const float SlowMultiplier = 0.75f;
        public const float SlowTime = 1f;

        protected override string GetTitle() => "Stopping Power";
        protected override string GetDescription() => "Your hits slow the target by 25% for 1s.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.StoppingPowerArt>("Stopping Power art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.ColdBlue;
        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Slow on hit", "25%", true),
            Stat("Bullet speed", "+25%", true),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.projectileSpeed = 1.25f;
        }
    }

    public class StoppingPowerSlow : ReversibleEffect
    {
        private float _timeLeft;

        public override void OnAwake()
        {
            // Set in OnAwake so the multiplier is in place from the start of the effect.
            this.characterStatModifiersModifier.movementSpeed_mult = StoppingPower.SlowMultiplier;
        }

        public override void OnUpdate()
        {
            _timeLeft -= Time.deltaTime;
            // Destroying the effect ends the slow.
            if (_timeLeft <= 0f) this.Destroy();
        }

        // Refresh, don't stack.
        public static void Apply(Player target, float seconds)
        {
            StoppingPowerSlow slow = target.gameObject.GetComponent<StoppingPowerSlow>()
                                     ?? target.gameObject.AddComponent<StoppingPowerSlow>();
            // A new component starts at 0, so it simply takes the given seconds. A target with 0.4
            // s left that is hit again goes back to 1 s instead of 1.4 s, and the multiplier is
            // never applied twice.
            slow._timeLeft = Mathf.Max(slow._timeLeft, seconds);
        }
    }

    [HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.RPCA_DoHit))]
    internal static class StoppingPowerHitPatch
    {
        private static void Postfix(ProjectileHit __instance, int viewID, bool wasBlocked)
        {
            Player owner = __instance.ownPlayer;
            // viewID -1 means the projectile hit nothing with a PhotonView. Owners without the
            // card do nothing.
            if (wasBlocked || viewID == -1 || owner == null || ChaosCard.Count(owner, StoppingPower.Card) == 0) return;
            var photonView = PhotonNetwork.GetPhotonView(viewID);
            Player target = photonView != null ? photonView.GetComponent<Player>() : null;
            // Only living players on another team are slowed. Walls and objects without a Player
            // component are skipped.
            if (target != null && target.teamID != owner.teamID && !target.data.dead)
                StoppingPowerSlow.Apply(target, StoppingPower.SlowTime);
        }
    }
}
