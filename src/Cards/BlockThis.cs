/*
 * Defines an Uncommon card that raises HP, damage and ammo, lengthens reload, and turns every
 * fourth shot into a boulder. OnAddCard attaches one BlockThisMono counter to the player. OnShot
 * asks that counter about each bullet and, on a boulder, doubles the hit's damage, enlarges the
 * bullet and hands it to BoulderBullet for its look and unblockable hits.
 */
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>
    /// Block this!: every 4th bullet is a boulder — twice the damage, bigger and
    /// unblockable.
    /// </summary>
    public class BlockThis : ChaosCard
    {
        /// <summary>
        /// OnRemoveCard counts remaining copies against it.
        /// </summary>
        public static CardInfo Card;

        /// <summary>Every Nth bullet is the boulder.</summary>
        public const int EveryNthBullet = 4;

        /// <summary>Damage of the boulder against the rest of the mag.</summary>
        public const float DamageMultiplier = 2f;

        /// <summary>Size of the boulder against the rest of the mag.</summary>
        public const float Size = 1.8f;

        protected override string GetTitle() => "Block this!";
        protected override string GetDescription() =>
            "Every 4th bullet is a big boulder. Good luck blocking it.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.BlockThisArt>("Block this art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardThemeColor.CardThemeColorType GetTheme() =>
            CardThemeColor.CardThemeColorType.DestructiveRed;
        protected override CardInfoStat[] CardStats()
        {
            return new CardInfoStat[]
            {
                Stat("Every 4th bullet", "Unblockable x2", positive: true),
                Stat("HP", "+25%", positive: true),
                Stat("Damage", "+25%", positive: true),
                Stat("Ammo", "+2", positive: true),
                Stat("Reload time", "+40%", positive: false),
            };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            statModifiers.health = 1.25f;
            gun.damage = 1.25f;
            gun.ammo = 2;
            gun.reloadTime = 1.4f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // GetOrAdd keeps a single counter per player however many copies are held, so extra
            // copies do not add a second cadence.
            player.gameObject.GetOrAddComponent<BlockThisMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Removed only when one or fewer copies are counted, so losing one of two copies keeps
            // the counter and its place in the cycle.
            if (ChaosCard.Count(player, Card) <= 1)
            {
                Object.Destroy(player.GetComponent<BlockThisMono>());
            }
        }

        /// <summary>Makes every Nth outgoing bullet the boulder.</summary>
        internal static void OnShot(Player player, GameObject bullet, ProjectileHit hit)
        {
            var mono = player.GetComponent<BlockThisMono>();
            // Each call advances the counter, so OnShot must run once per bullet; a shooter
            // without the mono is left unchanged.
            if (mono != null && mono.NextIsBoulder())
            {
                // Scales whatever damage the hit already carries, e.g. 40 becomes 80.
                hit.damage *= DamageMultiplier;
                BulletLook.Grow(bullet, hit, Size);
                BoulderBullet.Make(bullet);
            }
        }
    }

    public class BlockThisMono : MonoBehaviour
    {
        /// <summary>
        /// Counts bullets since the mono was added; nothing here resets it between points.
        /// </summary>
        private int _bullets;

        /// <summary>True for every Nth bullet.</summary>
        public bool NextIsBoulder()
        {
            // Incremented before the test: shots 1 to 3 return false, shot 4 returns true (4 % 4
            // == 0), then 8, 12 and so on.
            _bullets++;
            return _bullets % BlockThis.EveryNthBullet == 0;
        }
    }
}
