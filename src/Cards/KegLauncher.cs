using HarmonyLib;
using JeusticeHazards.MapObjects;
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>Powder kegs replace bullets: every <see cref="EveryNthBullet"/>th shot is one.
    /// The keg explodes on whatever it hits and hurts everyone, you included — the explosion power is your DPS
    /// at the moment of the hit.</summary>
    public class KegLauncher : ChaosCard
    {
        /// <summary>
        /// Compared against by Count in OnRemoveCard and KegAmmoPatch to tell whether a player
        /// holds this card.
        /// </summary>
        public static CardInfo Card;

        /// <summary>Every 4th bullet is a keg.</summary>
        public const int EveryNthBullet = 4;

        /// <summary>Barrel height as a multiple of its width.</summary>
        public const float BarrelAspect = 1.25f;

        /// <summary>Degrees per second.</summary>
        public const float SpinSpeed = 540f;

        // The same colours as the map's powder kegs: a keg bullet must look like one.
        public static readonly Color KegColor = PowderKegMono.KegColor;
        public static readonly Color HoopColor = PowderKegMono.HoopColor;

        protected override string GetTitle()
        {
            return "Keg Launcher";
        }

        protected override string GetDescription()
        {
            return "Every 4th bullet is a powder keg. Boom.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<Art.KegLauncherArt>("Keg Launcher art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return ChaosCard.ModdedRarity("Legendary", CardInfo.Rarity.Rare);
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.DestructiveRed;
        }

        protected override CardInfoStat[] CardStats()
        {
            return new CardInfoStat[]
            {
                ChaosCard.Stat("Damage", "+150%", positive: true),
                ChaosCard.Stat("Keg", "every 4th shot", positive: true),
                ChaosCard.Stat("Blast", "250% DPS", positive: true),
                ChaosCard.Stat("Ammo", "Infinite", positive: true),
            };
        }

        /// <summary>
        /// Writes 2.5, the base 1 plus the +150% listed on the card. It is assigned rather than
        /// added, so every copy writes the same value.
        /// </summary>
        public override void SetupCard(
            CardInfo cardInfo,
            Gun gun,
            ApplyCardStats cardStats,
            CharacterStatModifiers statModifiers)
        {
            // 250% damage for every bullet; ammo is made infinite by KegAmmoPatch.
            gun.damage = 1f + 1.5f;
        }

        public override void OnAddCard(
            Player player,
            Gun gun,
            GunAmmo gunAmmo,
            CharacterData data,
            HealthHandler health,
            Gravity gravity,
            Block block,
            CharacterStatModifiers characterStats)
        {
            // One counter per player however many copies are held. A second copy neither adds a
            // counter nor resets the count, so stacking does not make kegs more frequent.
            player.gameObject.GetOrAddComponent<KegLauncherMono>();
        }

        public override void OnRemoveCard(
            Player player,
            Gun gun,
            GunAmmo gunAmmo,
            CharacterData data,
            HealthHandler health,
            Gravity gravity,
            Block block,
            CharacterStatModifiers characterStats)
        {
            // The counter must outlive every copy but the last. A count of 1 or less is taken to
            // mean this removal is the last one.
            if (Count(player, Card) <= 1)
            {
                Object.Destroy(player.GetComponent<KegLauncherMono>());
            }
        }
    }

    /// <summary>Counts bullets per player: every 4th one is a keg. Kept alive while any copy of the card is held.</summary>
    public class KegLauncherMono : MonoBehaviour
    {
        private int _bullets;

        /// <summary>Advances the count; true on every 4th bullet.</summary>
        public bool NextIsKeg()
        {
            // Starts at 0, so bullets 4, 8, 12 and so on are kegs, counted across all of the
            // player's shots.
            _bullets++;
            return _bullets % KegLauncher.EveryNthBullet == 0;
        }
    }

    /// <summary>
    /// Marks a one-keg bullet and paints it as a spinning keg. The bullet keeps flying with its normal trail
    /// and trajectory — the keg is a separate, purely visual sprite that follows it at the bullet's size.
    /// </summary>
    public class KegBullet : MonoBehaviour
    {
        /// <summary>
        /// Set on the first hit, so a bullet that hits more than once detonates at most once.
        /// </summary>
        public bool Exploded;

        private Transform _barrel;
        private float _angle;

        public static void Make(GameObject bullet)
        {
            KegBullet keg = bullet.AddComponent<KegBullet>();

            BulletLook.Paint(bullet, KegLauncher.KegColor);

            // The actual barrel is a spinning sprite drawn at the bullet's position, sized to it.
            foreach (Renderer renderer in bullet.GetComponentsInChildren<Renderer>(true))
            {
                // Trails and line renderers stay on, so the shot keeps its normal streak behind
                // the keg. Every other renderer is hidden, the bullet's own body included.
                if (renderer is TrailRenderer || renderer is LineRenderer)
                {
                    continue;
                }

                renderer.enabled = false;
            }

            // The barrel is not a child of the bullet. LateUpdate moves it each frame, and
            // RemoveBarrel must destroy it.
            keg._barrel = BuildBarrel(bullet.transform.position);
            // A random starting angle keeps kegs fired close together from spinning in step.
            keg._angle = Random.Range(0f, 360f);
        }

        /// <summary>Wooden barrel with an iron hoop near each end.</summary>
        private static Transform BuildBarrel(Vector3 position)
        {
            SpriteRenderer barrel = Sprites.Create(
                "Keg barrel",
                Sprites.Square,
                position,
                1f,
                KegLauncher.KegColor,
                20);

            // At ±0.28 of the barrel's unit height, each hoop sits just inside one end.
            foreach (float endY in new[] { -0.28f, 0.28f })
            {
                SpriteRenderer hoop = Sprites.Create(
                    "Hoop",
                    Sprites.Square,
                    position,
                    1f,
                    KegLauncher.HoopColor,
                    21);

                // worldPositionStays is false, so the local position and scale below are read in
                // the barrel's unit frame and grow with the barrel.
                hoop.transform.SetParent(barrel.transform, false);

                // In the barrel's local frame: a thin band near each end.
                hoop.transform.localPosition = new Vector3(0f, endY, 0f);
                hoop.transform.localScale = new Vector3(1f, 0.1f, 1f);
            }

            return barrel.transform;
        }

        private void LateUpdate()
        {
            // Runs after all movement this frame, so the barrel rides the bullet rather than trailing it.
            if (_barrel == null)
            {
                return;
            }

            // 540 degrees per second is 1.5 turns a second. At 60 fps that is 9 degrees a frame.
            _angle += KegLauncher.SpinSpeed * Time.deltaTime;
            _barrel.position = transform.position;
            _barrel.rotation = Quaternion.Euler(0f, 0f, _angle);

            // Diameter follows the bullet's current width.
            float width = BulletWidth();

            // Example: a trail 0.4 wide gives a barrel 0.4 wide and 0.5 tall.
            _barrel.localScale = new Vector3(width, width * KegLauncher.BarrelAspect, 1f);
        }

        /// <summary>
        /// The bullet's visible width: the widest trail at its head, or for bullets without a trail twice the
        /// ray trail's size, else 0.6.
        /// </summary>
        private float BulletWidth()
        {
            float width = 0f;

            foreach (TrailRenderer trail in GetComponentsInChildren<TrailRenderer>())
            {
                // A trail's width at its head is widthMultiplier times the width curve at 0. The
                // widest child trail wins.
                width = Mathf.Max(width, trail.widthMultiplier * trail.widthCurve.Evaluate(0f));
            }

            // Anything up to 0.01 counts as no trail. Example: a ray trail of size 0.3 gives 0.6.
            if (width <= 0.01f)
            {
                RayCastTrail ray = GetComponent<RayCastTrail>();
                width = ray != null ? ray.size * 2f : 0.6f;
            }

            return width;
        }

        /// <summary>
        /// A disabled bullet stops running LateUpdate, so its barrel would otherwise be left frozen
        /// in mid-air.
        /// </summary>
        private void OnDisable()
        {
            RemoveBarrel();
        }

        private void OnDestroy()
        {
            RemoveBarrel();
        }

        /// <summary>Tears the barrel down when the keg hits (it is a separate object and would linger otherwise).</summary>
        public void RemoveBarrel()
        {
            if (_barrel != null)
            {
                Object.Destroy(_barrel.gameObject);
                // Cleared so that whichever of OnDisable and OnDestroy runs second finds nothing
                // to do.
                _barrel = null;
            }
        }
    }

    /// <summary>Detonates marked bullets on their first hit — by the bullet's owner. The explosion
    /// power is the shooter's DPS when the hit happens.</summary>
    [HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.RPCA_DoHit))]
    internal static class KegBulletHitPatch
    {
        private static void Postfix(ProjectileHit __instance, Vector2 hitPoint, Vector2 hitNormal)
        {
            KegBullet keg = __instance.GetComponent<KegBullet>();

            // The hit RPC runs on every client. Each one marks the keg and drops its barrel here,
            // so the visual vanishes everywhere, while only the owner goes on to explode it.
            if (keg == null || keg.Exploded)
            {
                return;
            }

            // Set before the owner check, so clients that don't own the bullet also ignore its
            // later hits.
            keg.Exploded = true;
            keg.RemoveBarrel();

            Player player = __instance.ownPlayer;

            // Only the client that owns the bullet sets off the explosion.
            if (player == null || !__instance.view.IsMine)
            {
                return;
            }

            // Read at the hit rather than when fired.
            float dps = PlayerDps.Estimate(player);

            LanroRex.Log.LogInfo(
                $"Keg Launcher: player {player.playerID}'s keg explodes (DPS {dps:F0})");

            // Hurts its own shooter too — as a grenade does. Lifted a touch off the surface it struck.
            PowderKegExplosion.Call(
                hitPoint + (hitNormal * 0.25f),
                dps,
                -__instance.view.ViewID,
                player.playerID,
                player.playerID);
        }
    }

    /// <summary>Infinite ammo: a gun whose player holds the card never spends a round.</summary>
    [HarmonyPatch(typeof(GunAmmo), "Shoot")]
    internal static class KegAmmoPatch
    {
        /// <summary>
        /// Returning false skips GunAmmo.Shoot, so no round is spent, and one copy is enough. With
        /// no Gun or no player found, the original always runs.
        /// </summary>
        private static bool Prefix(GunAmmo __instance)
        {
            Gun gun = __instance.GetComponentInParent<Gun>();

            return gun == null || gun.player == null || ChaosCard.Count(gun.player, KegLauncher.Card) == 0;
        }
    }
}
