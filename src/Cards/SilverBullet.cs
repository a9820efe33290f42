/*
 * Gives extra damage to a card holder's shot when the magazine reads empty, and marks that bullet
 * silver and larger on every client. OnShot multiplies the hit's damage in that case, then
 * broadcasts the bullet's seed. RPCA_Silver runs on each client, finds the bullets with that seed
 * and repaints and rescales them.
 */
using LanroRex.Art;
using LanroRex.Effects;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    // Only the seed travels: every client already has the bullet's own seed.
    public class SilverBullet : ChaosCard
    {
        public static CardInfo Card;

        public const float BonusPerCopy = 1f; // +100% per copy: 2x / 3x / 4x.
        public const float LookScale = 1.6f;

        public static readonly Color Silver = new Color(0.85f, 0.9f, 1f);

        protected override string GetTitle() => "Silver Bullet";

        protected override string GetDescription() => "The last bullet in your magazine deals double damage.";

        protected override GameObject GetCardArt() => CardArt.Template<SilverBulletArt>("Silver Bullet art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;

        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.TechWhite;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Last bullet", "+100% dmg", true),
            Stat("ATKSPD", "+25%", true), Stat("Bullet speed", "+25%", true),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.attackSpeed = 0.8f;
            gun.projectileSpeed = 1.25f;
        }

        internal static void OnShot(Player player, Gun gun, GameObject bullet, ProjectileHit hit)
        {
            int count = Count(player, Card);
            GunAmmo ammo = gun.GetComponentInChildren<GunAmmo>();
            // Goes on only for card holders whose GunAmmo reads zero through
            // GamblersMag.CurrentAmmo at this point.
            if (count == 0 || ammo == null || GamblersMag.CurrentAmmo.Invoke(ammo) > 0)
            {
                return;
            }

            // Two copies give 1 + 1 × 2 = 3, so 40 damage becomes 120.
            hit.damage *= 1f + BonusPerCopy * count;

            BulletSeed seed = bullet.GetComponent<BulletSeed>();
            // Without a BulletSeed the extra damage still applies, but no client recolours the
            // bullet.
            if (seed != null)
            {
                NetworkingManager.RPC(typeof(SilverBullet), nameof(RPCA_Silver), seed.Seed);
            }
        }

        [UnboundRPC]
        private static void RPCA_Silver(float seed)
        {
            foreach (BulletSeed bullet in Object.FindObjectsOfType<BulletSeed>())
            {
                // Seeds are matched by exact float equality; each match is painted silver and
                // scaled by 1.6.
                if (bullet.Seed == seed)
                {
                    BulletLook.Paint(bullet.gameObject, Silver);
                    BulletLook.Scale(bullet.gameObject, LookScale);
                }
            }
        }
    }
}
