/*
 * Improved Shield adds 25% health, cuts block cooldown to 0.8 times, and turns blocked bullets
 * into shield. A Harmony prefix on ProjectileHit.RPCA_DoHit runs before the hit is applied,
 * estimates the blocked bullet's damage with DamageOf, and adds it to the victim's ShieldMono
 * pool, capped at Cap times their max health.
 */
using HarmonyLib;
using LanroRex.Art;
using LanroRex.Effects;
using Photon.Pun;
using UnboundLib;

namespace LanroRex.Cards
{
    public class ImprovedShield : ChaosCard
    {
        public static CardInfo Card;

        /// <summary>
        /// The pool is capped at this fraction of the player's max HP.
        /// </summary>
        public const float Cap = 1f;

        protected override string GetTitle() => "Improved Shield";

        protected override string GetDescription()
            => "Blocking a bullet turns its damage into a shield, until broken.";

        protected override UnityEngine.GameObject GetCardArt() => CardArt.Template<ImprovedShieldArt>("Improved Shield art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DefensiveBlue;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Blocked damage", "Shield", local: true),
            Stat("Shield cap", "100% HP", local: true),
            Stat("HP", "+25%", local: true),
            Stat("Block CD", "-20%", local: true),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            statModifiers.health = 1.25f;
            block.cdMultiplier = 0.8f;
        }

        /// <summary>
        /// The damage the bullet would have dealt to the victim, had it not been blocked.
        /// </summary>
        internal static float DamageOf(ProjectileHit hit, CharacterData victim)
        {
            // A bullet flagged as unable to deal damage counts as 1; percentage damage then adds a
            // share of the victim's max health, and the multiplier scales the sum. Example: damage
            // 30, percentage 0.1, max health 200, multiplier 1 gives (30 + 20) × 1 = 50.
            float damage = hit.bulletCanDealDeamage ? hit.damage : 1f;
            if (hit.percentageDamage != 0f) damage += victim.maxHealth * hit.percentageDamage;
            return damage * hit.dealDamageMultiplierr;
        }
    }

    /// <summary>
    /// A blocked bullet never reaches TakeDamage, so its damage is read here, before the hit is applied.
    /// </summary>
    [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal static class ImprovedShieldBlockPatch
    {
        private static void Prefix(ProjectileHit __instance, int viewID, bool wasBlocked)
        {
            // Only blocked hits on a valid view matter, and nothing happens until the card is
            // registered.
            if (!wasBlocked || viewID == -1 || ImprovedShield.Card == null) return;
            var view = PhotonNetwork.GetPhotonView(viewID);
            var player = view != null ? view.GetComponent<Player>() : null;
            if (player == null || player.data.dead) return;

            var attacker = __instance.ownPlayer;
            // Hits from a teammate build no shield; a bullet with no owning player still does.
            if (attacker != null && attacker.teamID == player.teamID) return;
            if (ChaosCard.Count(player, ImprovedShield.Card) <= 0) return;

            var raw = ImprovedShield.DamageOf(__instance, player.data);
            // Estimates of zero or less are skipped; with Cap at 1 and 200 max health the cap
            // passed is 200.
            if (raw > 0f) ShieldMono.Of(player).TopUp(raw, player.data.maxHealth * ImprovedShield.Cap);
        }
    }
}
