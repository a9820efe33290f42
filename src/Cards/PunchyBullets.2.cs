/*
 * Punchy Bullets is a common card that raises gun knockback and lowers bullet speed. It also adds
 * a stun chance to hits through a Harmony postfix on ProjectileHit.RPCA_DoHit. The postfix filters
 * out blocked and invalid hits and asks Stuns whether the hit's seeded roll is under the chance
 * scaled by how many copies the shooter holds.
 */
using UnityEngine;

namespace LanroRex.Cards
{
    public class PunchyBullets : ChaosCard
    {
        public static CardInfo Card;
        public const float StunChance = 0.15f;
        public const float StunTime = 1f;
        private const int Salt = 13;

        protected override string GetTitle() => "Punchy Bullets";
        protected override string GetDescription() =>
            "Every hit sends them flying. Some knock them out.\n" +
            "<color=#FFD24A>Combo with Punching Glove + Heavyweight</color>";
        protected override GameObject GetCardArt() => CardArt.Template<Art.PunchyBulletsArt>("Punchy Bullets art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Knockback", "+200%", true),
            Stat("Stun 1s", "15%", true),
            Stat("Bullet speed", "-25%", false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // 3f is shown on the card as +200% knockback.
            gun.knockback = 3f;
            // 0.75f is shown as -25% bullet speed.
            gun.projectileSpeed = 0.75f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            Combos.MergeSoon(player);
        }

        // Called by the patch on every non-blocked hit
        internal static bool Stuns(Player shooter, Player target, ProjectileHit bullet)
        {
            // The chance scales linearly with copies: with n = 2 the roll must be under 0.30.
            int n = Count(shooter, Card);
            var seed = bullet.GetComponent<Effects.BulletSeed>();
            // The salt mixes in the target's playerID, so one bullet gives a separate roll for
            // each target. Bullets without a BulletSeed never stun.
            return n > 0 && seed != null && SharedRandom.Roll(seed.Seed, Salt + 97 * target.playerID) < StunChance * n;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal static class PunchyBulletsStunPatch
    {
        /// <summary>
        /// Harmony binds viewID and wasBlocked by name to the patched method's own parameters. As a
        /// postfix, this runs after the hit is processed.
        /// </summary>
        private static void Postfix(ProjectileHit __instance, int viewID, bool wasBlocked)
        {
            Player shooter = __instance.ownPlayer;
            if (wasBlocked || viewID == -1 || shooter == null) return;

            var view = Photon.Pun.PhotonNetwork.GetPhotonView(viewID);
            var target = view != null ? view.GetComponent<Player>() : null;
            // Teammates and dead targets are never stunned.
            if (target == null || target.teamID == shooter.teamID || target.data.dead) return;

            if (PunchyBullets.Stuns(shooter, target, __instance))
                target.data.stunHandler.AddStun(PunchyBullets.StunTime);
        }
    }
}
