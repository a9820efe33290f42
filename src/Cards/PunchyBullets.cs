/*
 * Gives the gun triple knockback and slower bullets, and can stun an enemy for StunTime seconds
 * when one of the holder's bullets hits them. A Harmony postfix on ProjectileHit.RPCA_DoHit
 * filters the hit and then asks Stuns, which rolls from the bullet's BulletSeed and the target's
 * ID instead of any local random state. Card must hold this card's CardInfo, because Stuns counts
 * copies of it.
 */
using HarmonyLib;
using UnboundLib.Networking;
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
        protected override string GetDescription() => "Every hit sends them flying. Some knock them out.\n<color=#FFD24A>Combo with Punching Glove + Heavyweight</color>";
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
            // Both values are multipliers: 3 is the +200% knockback on the card face, and 0.75
            // below is the -25% bullet speed.
            gun.knockback = 3f;
            gun.projectileSpeed = 0.75f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            Combos.MergeSoon(player);
        }

        internal static bool Stuns(Player shooter, Player target, ProjectileHit bullet)
        {
            var count = Count(shooter, Card);
            var seed = bullet.GetComponent<Effects.BulletSeed>();
            // The threshold grows with copies: one copy gives 0.15 and two give 0.30. The salt
            // differs per target, so one bullet rolls separately for each player it hits. For
            // example, target ID 2 gives 13 + 194 = 207. A bullet without BulletSeed never stuns.
            return count > 0 && seed != null && SharedRandom.Roll(seed.Seed, Salt + 97 * target.playerID) < StunChance * count;
        }
    }

    // Knocks a hit enemy out for 1s when the bullet's shared roll wins.
    [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal static class PunchyBulletsStunPatch
    {
        private static void Postfix(ProjectileHit __instance, int viewID, bool wasBlocked)
        {
            var shooter = __instance.ownPlayer;
            if (wasBlocked || viewID == -1 || shooter == null) return;

            var view = Photon.Pun.PhotonNetwork.GetPhotonView(viewID);
            var target = view != null ? view.GetComponent<Player>() : null;
            if (target == null || target.teamID == shooter.teamID || target.data.dead) return;

            if (PunchyBullets.Stuns(shooter, target, __instance))
                target.data.stunHandler.AddStun(PunchyBullets.StunTime);
        }
    }
}
