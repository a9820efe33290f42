/*
 * Defines a card that trades base damage for bursts, ammo and attack speed, and attaches
 * SnowballMono to count hits. A Harmony postfix on ProjectileHit.RPCA_DoHit adds a stack for each
 * unblocked hit on a living player of another team and restarts the timeout. SnowballMono clears
 * its stacks after more than 6 seconds without a hit, or when the player dies. It exposes
 * DamageMultiplier and LookScale, both worked out from the stack count.
 */
using LanroRex.Art;
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards
{
    public class Snowball : ChaosCard
    {
        public static CardInfo Card;
        public const float DamagePerStack = 1.3f;
        public const float StackTimeout = 6f;
        public const float LookPerStack = 0.08f;
        public const float MaxLookScale = 2.5f;

        protected override string GetTitle() => "Snowball";
        protected override string GetDescription() =>
            $"Each hit on an enemy multiplies your damage. No hit for {StackTimeout:F0}s and it melts.";
        protected override GameObject GetCardArt() => CardArt.Template<SnowballArt>("Snowball art");
        protected override CardInfo.Rarity GetRarity() => ChaosCard.ModdedRarity("Epic", CardInfo.Rarity.Rare);
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.ColdBlue;

        protected override CardInfoStat[] CardStats() => new[]
        {
            ChaosCard.Stat("Per hit", "x1.3 dmg", positive: true),
            ChaosCard.Stat("Bursts", "+3", positive: true),
            ChaosCard.Stat("ATKSPD", "+50%", positive: true),
            ChaosCard.Stat("Ammo", "+9", positive: true),
            ChaosCard.Stat("Damage", "-50%", positive: false)
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
            CharacterStatModifiers statModifiers)
        {
            // 0.5 is the "-50%" damage. Three bullets per burst fire 0.1 s apart, and attackSpeed
            // 2/3 gives the "+50%" attack speed.
            gun.damage = 0.5f;
            gun.bursts = 3;
            gun.timeBetweenBullets = 0.1f;
            gun.attackSpeed = 2f / 3f;
            gun.ammo = 9;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            player.gameObject.GetOrAddComponent<SnowballMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            if (ChaosCard.Count(player, Card) <= 1)
            {
                Object.Destroy(player.GetComponent<SnowballMono>());
            }
        }
    }

    /// <summary>
    /// Stack state and the time out, on the player.
    /// </summary>
    public class SnowballMono : MonoBehaviour
    {
        public int Stacks { get; private set; }

        /// <summary>Each extra copy of the card multiplies the stack count
        /// in the exponent.</summary>
        public float DamageMultiplier =>
            Mathf.Pow(Snowball.DamagePerStack, Stacks * Mathf.Max(1, ChaosCard.Count(_player, Snowball.Card)));
        /// <summary>
        /// The look grows by 0.08 per stack and stops at 2.5: 18 stacks give 2.44, and 19 stacks
        /// would reach 2.52, so the cap applies.
        /// </summary>
        public float LookScale => Mathf.Min(1f + Snowball.LookPerStack * Stacks, Snowball.MaxLookScale);

        private Player _player;
        private float _lastHit;

        private void Start()
        {
            _player = GetComponent<Player>();
        }

        private void Update()
        {
            // Only more than 6 seconds after the last hit triggers the reset; at exactly 6 seconds
            // the stacks remain.
            if (Stacks > 0 && (Time.time - _lastHit > Snowball.StackTimeout || _player.data.dead))
            {
                Stacks = 0;
            }
        }

        public void OnEnemyHit()
        {
            // Every hit adds one stack and restarts the timeout.
            Stacks++;
            _lastHit = Time.time;
        }
    }

    /// <summary>
    /// Counts unblocked bullet hits on living players of another team.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal static class SnowballHitPatch
    {
        private static void Postfix(ProjectileHit __instance, int viewID, bool wasBlocked)
        {
            var shooter = __instance.ownPlayer;
            var mono = shooter != null ? shooter.GetComponent<SnowballMono>() : null;
            // Returns if the shooter has no SnowballMono, the hit was blocked, or nothing with a
            // view was hit (viewID -1).
            if (mono == null || wasBlocked || viewID == -1)
            {
                return;
            }

            var view = Photon.Pun.PhotonNetwork.GetPhotonView(viewID);
            var target = view != null ? view.GetComponent<Player>() : null;
            // Teammates, the dead, and anything that is not a Player are not counted.
            if (target != null && target.teamID != shooter.teamID && !target.data.dead)
            {
                mono.OnEnemyHit();
            }
        }
    }
}
