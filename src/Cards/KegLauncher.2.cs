/*
 * Defines a card that multiplies gun damage and attaches a per-player shot counter,
 * KegLauncherMono, plus the KegBullet component that turns a bullet into a powder keg. KegBullet
 * hides the bullet's renderers except its trails and keeps a spinning barrel sprite on the bullet,
 * sized from the trail width. A Harmony postfix on ProjectileHit.RPCA_DoHit marks the keg as
 * exploded and removes the barrel on every client that runs the hit. Only on the client that owns
 * the bullet does it call PowderKegExplosion, using the shooter's estimated DPS.
 */
using LanroRex.Art;
using ModdingUtils.MonoBehaviours;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    public class KegLauncher : ChaosCard
    {
        public static CardInfo Card;
        public const int EveryNthBullet = 4;
        public const float BarrelAspect = 1.25f;
        public const float SpinSpeed = 540f;
        public static readonly Color KegColor = new Color(0.72f, 0.27f, 0.16f);
        public static readonly Color HoopColor = new Color(0.15f, 0.1f, 0.08f);

        protected override string GetTitle() => "Keg Launcher";
        protected override string GetDescription() => "Every 4th bullet is a powder keg. Boom.";
        protected override GameObject GetCardArt() => CardArt.Template<KegLauncherArt>("Keg Launcher art");
        protected override CardInfo.Rarity GetRarity() => ChaosCard.ModdedRarity("Mythical", CardInfo.Rarity.Rare);
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;

        protected override CardInfoStat[] CardStats() => new[]
        {
            ChaosCard.Stat("Damage", "+150%", positive: true),
            ChaosCard.Stat("Keg", "every 4th shot", positive: true),
            ChaosCard.Stat("Blast", "250% DPS", positive: true)
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
            CharacterStatModifiers statModifiers)
        {
            // A multiplier of 2.5 is the "+150%" shown in the stats.
            gun.damage = 2.5f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // GetOrAddComponent keeps a single counter when a player holds several copies.
            player.gameObject.GetOrAddComponent<KegLauncherMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // The counter is destroyed only when the count is at most one; while more copies are
            // counted, it stays and keeps its shot count.
            if (ChaosCard.Count(player, Card) <= 1)
            {
                Object.Destroy(player.GetComponent<KegLauncherMono>());
            }
        }
    }

    /// <summary>
    /// Attached to players with Keg Launcher. Counts shots; every 4th one
    /// is a keg.
    /// </summary>
    public class KegLauncherMono : MonoBehaviour
    {
        /// <summary>
        /// A running shot count per player; nothing in this component resets it.
        /// </summary>
        private int _bullets;

        public bool NextIsKeg()
        {
            // The count goes up before the modulo test, so the 4th, 8th and 12th calls return true
            // and the first call never does.
            _bullets++;
            return _bullets % KegLauncher.EveryNthBullet == 0;
        }
    }

    /// <summary>
    /// A barrel bullet: a bullet turned into a powder keg. The bullet's own
    /// hit detection still runs, so the blast spot is where it lands.
    /// PowderKegExplosion only fires on the shooter's client.
    /// </summary>
    public class KegBullet : MonoBehaviour
    {
        public bool Exploded;

        public static void Make(GameObject bullet)
        {
            var keg = bullet.AddComponent<KegBullet>();

            BulletLook.Paint(bullet, KegLauncher.KegColor);

            // Passing true also includes renderers on inactive children.
            foreach (var renderer in bullet.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is TrailRenderer || renderer is LineRenderer)
                {
                    // keep the tracer
                    continue;
                }
                renderer.enabled = false;
            }

            // The barrel is not parented to the bullet, so LateUpdate copies the bullet's position
            // every frame. The random start angle keeps kegs from spinning in step.
            keg._barrel = BuildBarrel(bullet.transform.position);
            keg._angle = Random.Range(0f, 360f);
        }

        private static Transform BuildBarrel(Vector3 position)
        {
            var barrel = Sprites.Create("Keg barrel", Sprites.Square, position, 1f, KegLauncher.KegColor, 20);
            foreach (var y in new[] { -0.28f, 0.28f })
            {
                var hoop = Sprites.Create("Hoop", Sprites.Square, position, 1f, KegLauncher.HoopColor, 21);
                // The hoops are parented with local values, so they sit at ±0.28 of the barrel's
                // height, are one tenth as tall, and follow its spin and scale.
                hoop.transform.SetParent(barrel.transform, false);
                hoop.transform.localPosition = new Vector3(0f, y, 0f);
                hoop.transform.localScale = new Vector3(1f, 0.1f, 1f);
            }
            return barrel.transform;
        }

        private void LateUpdate()
        {
            // After RemoveBarrel has run, LateUpdate does nothing.
            if (_barrel == null)
            {
                return;
            }
            // 540 degrees per second is one and a half turns per second.
            _angle += KegLauncher.SpinSpeed * Time.deltaTime;
            _barrel.position = transform.position;
            _barrel.rotation = Quaternion.Euler(0f, 0f, _angle);

            var d = BulletWidth();
            // The barrel is 1.25 times taller than wide; for example, a width of 0.6 gives a scale
            // of 0.6 by 0.75.
            _barrel.localScale = new Vector3(d, d * KegLauncher.BarrelAspect, 1f);
        }

        private float BulletWidth()
        {
            var width = 0f;
            foreach (var trail in GetComponentsInChildren<TrailRenderer>())
            {
                // Uses the widest trail, measured at its head (curve value at 0 times
                // widthMultiplier).
                width = Mathf.Max(width, trail.widthMultiplier * trail.widthCurve.Evaluate(0f));
            }
            // Widths of 0.01 or less count as unusable. The fallback is twice the RayCastTrail
            // size, or 0.6 when there is none.
            if (width <= 0.01f)
            {
                // no usable trail: fall back to the ray trail's size
                var ray = GetComponent<RayCastTrail>();
                width = ray != null ? ray.size * 2f : 0.6f;
            }
            return width;
        }

        private Transform _barrel;
        private float _angle;

        /// <summary>
        /// Because the barrel is a separate object, disabling or destroying the bullet would
        /// otherwise leave it in the scene.
        /// </summary>
        private void OnDisable() => RemoveBarrel();
        private void OnDestroy() => RemoveBarrel();

        public void RemoveBarrel()
        {
            if (_barrel != null)
            {
                Object.Destroy(_barrel.gameObject);
                _barrel = null;
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal static class KegBulletHitPatch
    {
        private static void Postfix(ProjectileHit __instance, Vector2 hitPoint)
        {
            var keg = __instance.GetComponent<KegBullet>();
            // Exploded makes sure only the first RPCA_DoHit for this bullet does anything.
            if (keg == null || keg.Exploded)
            {
                return;
            }
            keg.Exploded = true;
            // The barrel is removed before the ownership check, so it disappears on every client,
            // not only the shooter's.
            keg.RemoveBarrel();

            var player = __instance.ownPlayer;
            if (player == null || !__instance.view.IsMine)
            {
                // only the shooter's client explodes the keg
                return;
            }

            var dps = PlayerDps.Estimate(player);
            LanroRex.Log.LogInfo($"Keg Launcher: player {player.playerID}'s keg explodes (DPS {dps:F0})");
            // The explosion gets the hit point, the DPS estimate, the negated bullet view ID and
            // the shooter's player ID.
            TeltelinHazards.MapObjects.PowderKegExplosion.Call(hitPoint, dps,
                -__instance.view.ViewID, player.playerID);
        }
    }
}
