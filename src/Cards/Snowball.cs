/*
 * A card that makes damage and bullet size grow with consecutive enemy hits. Adding the card
 * attaches a SnowballMono to the player. A Harmony postfix on ProjectileHit.RPCA_DoHit counts each
 * unblocked hit on a living enemy as a stack. SnowballMono clears its stacks after StackTimeout
 * seconds without a hit or when the player dies, and turns its stack count into the
 * DamageMultiplier and SizeScale values it exposes.
 */
using UnityEngine;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;

namespace LanroRex.Cards
{
    public class Snowball : ChaosCard
    {
        public static CardInfo Card;

        public const float DamagePerStack = 1.3f;
        public const float StackTimeout = 8f;

        public const float SizePerStack = 0.3f;

        protected override string GetTitle() => "Snowball";
        protected override string GetDescription() => "Each hit on an enemy multiplies your damage and grows your bullets. No hit for 8s and it melts.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.SnowballArt>("Snowball art");
        protected override CardInfo.Rarity GetRarity() => ModdedRarity("Epic", CardInfo.Rarity.Rare);
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.ColdBlue;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Per hit", "x1.3 dmg", true),
            Stat("Per hit", "+30% bullet size", true),
            Stat("ATKSPD", "+50%", true),
            Stat("Ammo", "+9", true),
            Stat("Damage", "-25%", false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.damage = 0.75f;
            gun.attackSpeed = 0.6666667f;
            gun.ammo = 9;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // GetOrAddComponent keeps a single component per player however many copies are taken.
            player.gameObject.GetOrAddComponent<SnowballMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Only the last copy takes the component off, so n copies keep charging with n times the multiplier.
            if (Count(player, Card) <= 1)
                Object.Destroy(player.GetComponent<SnowballMono>());
        }
    }

    public class SnowballMono : MonoBehaviour
    {
        private Player _player;
        private float _lastHit;

        public int Stacks { get; private set; }

        private void Start()
        {
            _player = GetComponent<Player>();
        }

        private void Update()
        {
            // _lastHit is read only when Stacks is above zero, which means OnEnemyHit has already
            // set it.
            if (Stacks > 0 && (Time.time - _lastHit > Snowball.StackTimeout || _player.data.dead))
                Stacks = 0;
        }

        public void OnEnemyHit()
        {
            Stacks += 1;
            _lastHit = Time.time;
        }

        /// <summary>
        /// The exponent is stacks times copies, with at least one copy: 3 stacks with 2 copies give
        /// 1.3^6 ≈ 4.83.
        /// </summary>
        public float DamageMultiplier => Mathf.Pow(Snowball.DamagePerStack, Stacks * Mathf.Max(1, ChaosCard.Count(_player, Snowball.Card)));
        /// <summary>
        /// Linear, unlike the damage: 3 stacks give a scale of 1.9.
        /// </summary>
        public float SizeScale => 1f + Snowball.SizePerStack * Stacks;
    }

    [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal static class SnowballHitPatch
    {
        /// <summary>
        /// Runs after RPCA_DoHit wherever it executes. A viewID of -1 means the hit had no target
        /// view.
        /// </summary>
        static void Postfix(ProjectileHit __instance, int viewID, bool wasBlocked)
        {
            Player shooter = __instance.ownPlayer;
            var snowball = shooter != null ? shooter.GetComponent<SnowballMono>() : null;
            if (snowball == null || wasBlocked || viewID == -1)
                return;

            // The player the bullet hit. Bullets that hit themselves or a teammate don't count.
            var photonView = PhotonNetwork.GetPhotonView(viewID);
            var hit = photonView != null ? photonView.GetComponent<Player>() : null;
            // Hits on anything that is not a player give no stack.
            if (hit != null && hit.teamID != shooter.teamID && !hit.data.dead)
                snowball.OnEnemyHit();
        }
    }
}
