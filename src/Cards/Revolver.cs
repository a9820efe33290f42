using HarmonyLib;
using LanroRex.Art;
using ModdingUtils.Extensions;
using System.Collections.Generic;
using System.Reflection;
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>
    /// Caps the magazine at six while the revolver look is the active gun. Another gun look lifts
    /// the cap.
    /// </summary>
    public class Revolver : ChaosCard
    {
        public static CardInfo Card;

        public const int Cylinder = 6;

        protected override string GetTitle()
        {
            return "Revolver";
        }

        protected override string GetDescription()
        {
            return "Six shots, make them count. Another gun lifts the limit.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<RevolverArt>("Revolver art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Rare;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.FirepowerYellow;
        }

        protected override CardInfoStat[] CardStats()
        {
            return
            [
                Stat("Damage", "+90%"),
                Stat("Knockback", "+150%"),
                Stat("Bullet speed", "+50%"),
                Stat("ATKSPD", "-50%", false),
                Stat("Reload time", "+25%", false),
                Stat("Ammo", "6 only", false)
            ];
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.damage = 1.9f;
            gun.knockback = 2.5f;
            gun.projectileSpeed = 1.5f;
            gun.attackSpeed = 1.5f;
            gun.reloadTime = 1.25f;
            // The six-round cap does not come from this stat. LockSize applies it through
            // RevolverAmmoPatch.
            gun.ammo = 3;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            player.gameObject.GetOrAddComponent<RevolverLook>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Every copy shares one look component, so it is removed only with the last copy.
            if (Count(player, Card) <= 1)
                Object.Destroy(player.GetComponent<RevolverLook>());
        }

        public static bool Locked(Player player)
        {
            // Any look the revolver yields to (Uzi, shotgun, boxer, an active flamethrower) lifts
            // the limit, and then the revolver no longer counts as locked.
            var look = player != null ? player.GetComponent<RevolverLook>() : null;
            return look != null && !look.Yielding;
        }

        internal static bool Locked(GunAmmo ammo)
        {
            var gun = ammo != null ? ammo.GetComponentInParent<Gun>() : null;
            return gun != null && Locked(gun.player);
        }

        /// <summary>
        /// Returns 0 for no cap. OneIsEnough wins with 1, even without a revolver.
        /// </summary>
        internal static int LockSize(GunAmmo ammo)
        {
            var gun = ammo != null ? ammo.GetComponentInParent<Gun>() : null;
            var player = gun != null ? gun.player : null;
            if (player == null)
                return 0;
            if (Count(player, OneIsEnough.Card) > 0)
                return 1;
            if (!Locked(player))
                return 0;
            return Cylinder;
        }

        public static int MaxAmmo(GunAmmo ammo)
        {
            var size = LockSize(ammo);
            // The effective maximum. It falls back to the stored maxAmmo when nothing caps it.
            return size > 0 ? size : ammo.maxAmmo;
        }
    }

    public class RevolverLook : GunSkin
    {
        protected override string SpriteName
        {
            get { return "revolver"; }
        }

        protected override float Length
        {
            get { return 1.7f; }
        }

        protected override float Forward
        {
            get { return 0.25f; }
        }

        protected override bool Yields
        {
            get { return GetComponent<ShotgunLook>() != null || GetComponent<UziLook>() != null || GetComponent<BoxerLook>() != null || FlamethrowerLook.Active(this); }
        }

        /// <summary>The same test as Yields, for the magazine cap and the shot sound.</summary>
        internal bool Yielding => Yields;
    }

    [HarmonyPatch(typeof(SoundImplementation.SoundGun), "PlayShot")]
    static class RevolverSoundPatch
    {
        private static readonly AccessTools.FieldRef<SoundImplementation.SoundGun, Gun> ParentGun =
            AccessTools.FieldRefAccess<SoundImplementation.SoundGun, Gun>("parentGun");

        /// <summary>
        /// Returning false skips the game's shot sound. Without a clip, without a revolver that holds
        /// the cap (no player, no revolver look, or another gun look), or with Ninja, the original
        /// sound plays instead.
        /// </summary>
        private static bool Prefix(SoundImplementation.SoundGun __instance)
        {
            var gun = ParentGun(__instance);
            var player = gun != null ? gun.player : null;
            if (Sounds.Revolver == null || !Revolver.Locked(player) || Ninja.Of(gun) != null)
                return true;
            Sounds.Play(Sounds.Revolver, gun.transform.position, Random.Range(0.9f, 1.1f), 0.9f);
            return false;
        }
    }

    [HarmonyPatch]
    static class RevolverAmmoPatch
    {
        /// <summary>The stored maxAmmo of each magazine while the cap stands in for it.</summary>
        private static readonly Dictionary<GunAmmo, int> Stored = new Dictionary<GunAmmo, int>();

        /// <summary>The magazine's real size, also while its methods run under the cap.</summary>
        internal static int StoredSize(GunAmmo ammo) => Stored.TryGetValue(ammo, out var size) ? size : ammo.maxAmmo;

        private static IEnumerable<MethodBase> TargetMethods()
        {
            // A name that does not resolve is skipped, not a patch failure.
            foreach (var name in new[] { "Start", "Update", "ReloadAmmo", "Shoot", "ReDrawTotalBullets", "SetActiveBullets" })
            {
                var method = AccessTools.Method(typeof(GunAmmo), name);
                if (method != null)
                    yield return method;
            }
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Prefix(GunAmmo __instance, out int __state)
        {
            // maxAmmo holds the cap only while each GunAmmo method runs, so its own logic sees
            // six. The stored value comes back afterwards; the outermost call keeps it in Stored.
            __state = __instance.maxAmmo;
            var size = Revolver.LockSize(__instance);
            if (size > 0)
            {
                Stored.TryAdd(__instance, __state);
                __instance.maxAmmo = size;
            }
        }

        /// <summary>
        /// A finalizer runs even when the method throws, so the saved maxAmmo is always restored.
        /// Any change to maxAmmo made inside these methods is discarded.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPriority(Priority.Last)]
        private static void Finalizer(GunAmmo __instance, int __state)
        {
            __instance.maxAmmo = __state;
            // A nested call saved the cap itself, so only the outermost one drops the stored size.
            if (Stored.TryGetValue(__instance, out var size) && size == __state)
                Stored.Remove(__instance);
        }
    }
}
