/*
 * Defines a card and the two pieces that make it act. A Harmony postfix on ProjectileHit's
 * RPCA_DoHit detects an unblocked hit by a card holder on a player of another team. HitAndRunBoost
 * is a ReversibleEffect on the shooter that raises movement speed and spawns fading orange
 * afterimages until its timer runs out. The patch calls HitAndRunBoost.Apply, which adds the
 * effect or resets its timer to Duration.
 */
using System.Collections;
using HarmonyLib;
using Photon.Pun;
using ModdingUtils.MonoBehaviours;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnityEngine;

namespace LanroRex.Cards
{
    // A successful hit opens a brief window of much faster movement, with an afterimage
    // trail so it reads on screen.
    public class HitAndRun : ChaosCard
    {
        public static CardInfo Card;
        public const float SpeedBonus = 0.6f;
        public const float Duration = 3f;
        public static readonly Color Orange = new Color(1f, 0.6f, 0.15f);

        protected override string GetTitle() => "Hit and Run";
        protected override string GetDescription() => "Hitting an enemy makes you much faster for 3s.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.HitAndRunArt>("Hit and Run art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;

        protected override CardInfoStat[] CardStats() => new[]
        {
            ChaosCard.Stat("Speed on hit", $"+{SpeedBonus * 100:0}%", true),
            ChaosCard.Stat("Damage", "+15%", true),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.damage = 1.15f;
        }
    }

    [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal static class HitAndRunHitPatch
    {
        private static void Postfix(ProjectileHit __instance, int viewID, bool wasBlocked)
        {
            Player owner = __instance.ownPlayer;
            if (owner == null || wasBlocked || viewID == -1 || owner.data.dead) return;
            if (ChaosCard.Count(owner, HitAndRun.Card) == 0) return;

            // The target is resolved through its PhotonView. Objects without a Player component
            // leave `hit` null and grant nothing, and teammates are excluded by the teamID check.
            PhotonView target = PhotonNetwork.GetPhotonView(viewID);
            Player hit = target != null ? target.GetComponent<Player>() : null;
            if (hit != null && hit.teamID != owner.teamID)
                HitAndRunBoost.Apply(owner);
        }
    }

    // The speed itself: a reversible characterStats modifier, add-or-restart so a repeat hit
    // inside the window just renews it instead of stacking 3s+3s of duration.
    public class HitAndRunBoost : ReversibleEffect
    {
        private float _timeLeft;
        private float _nextGhost;

        public override void OnUpdate()
        {
            _timeLeft -= Time.deltaTime;
            // Destroy() here is the ReversibleEffect teardown, so the effect ends early when the
            // owner dies as well as when time runs out.
            if (_timeLeft <= 0f || data.dead)
            {
                Destroy();
                return;
            }

            if (Time.time < _nextGhost) return;
            // A ghost every 0.06s, each living 0.25s, keeps roughly four afterimages on screen at
            // once.
            _nextGhost = Time.time + 0.06f;
            // The coroutine runs on the plugin instance rather than on this component, so ghosts
            // already spawned keep fading after the boost is destroyed.
            LanroRex.Instance.StartCoroutine(Ghost(transform.position, transform.localScale.x));
        }

        private static IEnumerator Ghost(Vector3 at, float size)
        {
            SpriteRenderer sr = Sprites.Create("Hit and Run trail", Sprites.Circle, at, 1.6f * size, HitAndRun.Orange, 5);
            for (float t = 0f; t < 0.25f && sr != null; t += Time.deltaTime)
            {
                // u goes from 0 to 1 over the ghost's 0.25s life, so alpha falls from 0.35 to 0
                // and the scale shrinks to 60% (1 - 0.4).
                float u = t / 0.25f;
                sr.color = new Color(HitAndRun.Orange.r, HitAndRun.Orange.g, HitAndRun.Orange.b, 0.35f * (1f - u));
                sr.transform.localScale = Vector3.one * 1.6f * size * (1f - 0.4f * u);
                yield return null;
            }
            if (sr != null) Destroy(sr.gameObject);
        }
        public static void Apply(Player player)
        {
            var mono = player.gameObject.GetComponent<HitAndRunBoost>();
            if (mono == null)
            {
                mono = player.gameObject.AddComponent<HitAndRunBoost>();
                // The multiplier is fixed when the component is created. With two copies it is 1 +
                // 0.6 × 2 = 2.2, and Max(1, …) keeps it at least 1.6. A copy gained while a boost
                // is running only counts from the next fresh boost.
                mono.characterStatModifiersModifier.movementSpeed_mult = 1f + HitAndRun.SpeedBonus * Mathf.Max(1, ChaosCard.Count(player, HitAndRun.Card));
            }
            mono._timeLeft = HitAndRun.Duration;
        }
    }
}
