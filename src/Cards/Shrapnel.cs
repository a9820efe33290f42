/*
 * Splits each bullet fired by a player holding this card into three weaker fragments once it has
 * flown a set distance, and sets those fragments up the same way on every client. OnBulletInit
 * runs as each bullet is initialised. A bullet whose Photon instantiation data starts with Marker
 * is treated as a fragment and configured by FragmentInit, while the owner's other new bullets get
 * a ShrapnelSplitter. The splitter calls Split, which spawns the fragments over the network with
 * their stats packed into instantiation data, then destroys the parent. A Harmony postfix on
 * ProjectileHit.Start then writes each fragment's stored damage and force back onto its hit.
 */
using HarmonyLib;
using LanroRex.Art;
using LanroRex.Effects;
using Photon.Pun;
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards
{
    public class Shrapnel : ChaosCard
    {
        public static CardInfo Card;

        public const float SplitDistance = 12f;
        public const float SpreadAngle = 10f;
        public const int Fragments = 3;
        public const float FragmentDamage = 0.6f;
        public const float FragmentScale = 0.75f;

        /// <summary>
        /// Identifies fragment bullets as the first entry of their instantiation data; Split writes
        /// it and OnBulletInit looks for it.
        /// </summary>
        internal const string Marker = "JCShrapnel";

        protected override string GetTitle() => "Shrapnel";

        protected override string GetDescription() =>
            "After a short distance, each bullet splits into 3 that do 60% damage each.";

        protected override GameObject GetCardArt() => CardArt.Template<ShrapnelArt>("Shrapnel art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;

        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Damage", "+25%", true), Stat("Bullet speed", "+50%", true),
            Stat("Ammo", "+4", true), Stat("Reload time", "+25%", false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.damage = 1.25f;
            gun.projectileSpeed = 1.5f;
            gun.ammo = 4;
            gun.reloadTime = 1.25f;
        }

        // Runs on every gun, host's and clients'. Returns true when the bullet is a fragment.
        internal static bool OnBulletInit(Player player, GameObject bullet, ProjectileHit hit)
        {
            // A fragment must never split again.
            PhotonView view = bullet.GetComponent<PhotonView>();
            object[] data = view != null ? view.InstantiationData : null;
            // Split writes the data as marker, damage, force, percentage damage,
            // dealDamageMultiplierr, velocity x, velocity y and ricochets, so at least eight
            // entries are required. Returning here, before the card check below, is what keeps a
            // fragment from ever getting a splitter.
            if (data != null && data.Length >= 8 && data[0] as string == Marker)
            {
                FragmentInit(bullet, hit, data);
                return true;
            }

            // Only the owning client adds the splitter, so the network spawn in Split happens once
            // per bullet rather than once per client.
            if (player.data.view.IsMine && Count(player, Card) > 0)
            {
                bullet.AddComponent<ShrapnelSplitter>();
            }

            return false;
        }

        private static void FragmentInit(GameObject bullet, ProjectileHit hit, object[] data)
        {
            ShrapnelFragment fragment = bullet.AddComponent<ShrapnelFragment>();
            fragment.Damage = (float)data[1];
            fragment.Force = (float)data[2];
            hit.percentageDamage = (float)data[3];
            hit.dealDamageMultiplierr = (float)data[4];
            // Stun is the fragment's damage divided by 150, so 30 damage gives a stun value of
            // 0.2.
            hit.stun = fragment.Damage / 150f;

            // The fragment's own velocity, including the spread, is replicated separately.
            MoveTransform move = bullet.GetComponent<MoveTransform>();
            if (move != null)
            {
                // Local force and spread are cleared so the bullet follows exactly the velocity
                // taken from data[5] and data[6].
                move.localForce = Vector3.zero;
                move.selectedSpread = 0f;
                move.velocity = new Vector3((float)data[5], (float)data[6], 0f);
            }

            // The remaining wall bounces go on the first reflector, or on a new one if there is none.
            int ricochets = (int)data[7];
            // With two reflectors and a count of 3, the first ends at 3 and the second at 0.
            foreach (RayHitReflect reflect in bullet.GetComponents<RayHitReflect>())
            {
                reflect.reflects = ricochets;
                ricochets = 0;
            }

            if (ricochets > 0)
            {
                RayHitReflect reflect = bullet.AddComponent<RayHitReflect>();
                reflect.reflects = ricochets;
            }

            BulletLook.Scale(bullet, FragmentScale);
        }

        internal static void Split(GameObject bullet)
        {
            ProjectileHit hit = bullet.GetComponent<ProjectileHit>();
            MoveTransform move = bullet.GetComponent<MoveTransform>();
            // Bullets without an owner or a MoveTransform are left unsplit.
            Player player = hit != null ? hit.ownPlayer : null;
            if (player == null || move == null)
            {
                return;
            }

            Gun gun = player.data.weaponHandler.gun;
            // Fragments reuse the network prefab of the main gun's first projectile, which is
            // spawned by name.
            string name = gun.projectiles[0].objectToSpawn.gameObject.name;

            // The remaining ricochets are carried over to the fragments.
            int ricochets = 0;
            foreach (RayHitReflect reflect in bullet.GetComponents<RayHitReflect>())
            {
                // Negative counts are clamped to zero before summing, so reflectors holding 2 and
                // -1 pass on 2.
                ricochets += Mathf.Max(0, reflect.reflects);
            }

            BulletSeed seed = bullet.GetComponent<BulletSeed>();
            // The parent's seed, or 0 when there is no BulletSeed, is the base for each fragment's
            // seed below.
            float spread = seed != null ? seed.Seed : 0f;
            Vector3 origin = bullet.transform.position;

            for (int i = 0; i < Fragments; i++)
            {
                // With three fragments, i - 1 runs through -1, 0 and 1, which rotates the parent's
                // velocity by -10, 0 and +10 degrees about z.
                float angle = (i - 1) * SpreadAngle;
                Vector3 velocity = Quaternion.Euler(0f, 0f, angle) * move.velocity;
                // Damage and percentage damage are scaled by 0.6, and force by 0.6 twice, which is
                // 0.36. A parent with 50 damage and force 1000 yields fragments with 30 damage and
                // force 360.
                object[] data =
                {
                    Marker,
                    hit.damage * FragmentDamage,
                    hit.force * FragmentDamage * FragmentDamage,
                    hit.percentageDamage * FragmentDamage,
                    hit.dealDamageMultiplierr,
                    velocity.x,
                    velocity.y,
                    ricochets,
                };
                GameObject fragment = PhotonNetwork.Instantiate(name, origin, Quaternion.LookRotation(velocity, Vector3.forward), 0, data);
                // Seeds step by 0.37 and wrap into [0, 1). A parent seed of 0.8 gives fragment
                // seeds of 0.17, 0.54 and 0.91.
                float fragmentSeed = Mathf.Repeat(spread + 0.37f * (i + 1), 1f);

                if (PhotonNetwork.OfflineMode)
                {
                    // Offline there is no RPC, so the gun initialises the fragment directly.
                    gun.BulletInit(fragment, 1, 1f, fragmentSeed, false);
                    continue;
                }

                // The init RPC goes to every client with the shooter's player ID and the fragment
                // seed.
                fragment.GetComponent<PhotonView>().RPC("RPCA_Init_noAmmoUse", RpcTarget.All,
                    player.playerID, 1, 1f, fragmentSeed);
            }

            // The parent is destroyed only after the loop, because its position, velocity and hit
            // values are read on every pass.
            PhotonNetwork.Destroy(bullet);
        }
    }

    public class ShrapnelSplitter : MonoBehaviour
    {
        private MoveTransform _move;

        private void Start()
        {
            _move = GetComponent<MoveTransform>();
        }

        private void Update()
        {
            // Nothing happens until the bullet has travelled SplitDistance, which is 12 units.
            if (_move == null || _move.distanceTravelled < Shrapnel.SplitDistance)
            {
                return;
            }

            // Bullets carrying a KegBullet, VanishStunBullet or BoxerGlove component are never
            // split; the splitter removes itself instead.
            if (GetComponent<KegBullet>() != null || GetComponent<VanishStunBullet>() != null || GetComponent<BoxerGlove>() != null)
            {
                Destroy(this);
                return;
            }

            // Disabled before splitting so Update cannot call Split a second time.
            enabled = false;
            Shrapnel.Split(gameObject);
        }
    }

    /// <summary>
    /// Holds the fragment's damage and force from the instantiation data until ProjectileHit.Start
    /// has run.
    /// </summary>
    public class ShrapnelFragment : MonoBehaviour
    {
        public float Damage;
        public float Force;
    }

    [HarmonyPatch(typeof(ProjectileHit), "Start")]
    [HarmonyPriority(Priority.Last)]
    internal static class ShrapnelFragmentStartPatch
    {
        /// <summary>
        /// Priority.Last orders this postfix after the other Start postfixes, so the fragment
        /// values are the ones the hit keeps.
        /// </summary>
        private static void Postfix(ProjectileHit __instance)
        {
            ShrapnelFragment fragment = __instance.GetComponent<ShrapnelFragment>();
            if (fragment != null)
            {
                __instance.damage = fragment.Damage;
                __instance.force = fragment.Force;
            }
        }
    }
}
