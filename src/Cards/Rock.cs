/*
 * Turns every third bullet a player fires into a rock that stuns the first enemy it hits. OnShot
 * asks the player's RockMono counter. On every third shot RockBullet.Make tints the bullet and
 * hides its renderers other than trails and lines. It attaches a spinning rock sprite that follows
 * the bullet and leaves in a smoke puff when the bullet is disabled or destroyed. A postfix on
 * ProjectileHit.RPCA_DoHit stuns an unblocked enemy hit once per rock, with a punch sound and a
 * "BONK!" effect.
 */
using HarmonyLib;
using LanroRex.Art;
using ModdingUtils.Extensions;
using Photon.Pun;
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards
{
    public class Rock : ChaosCard
    {
        public static CardInfo Card;

        public const int EveryNthBullet = 3;
        public const float StunTime = 0.75f;
        public static readonly Color Stone = new Color(0.55f, 0.52f, 0.48f);

        protected override string GetTitle()
        {
            return "Rock";
        }

        protected override string GetDescription()
        {
            return "Every 3rd bullet is a rock. Getting hit by a rock knocks you out.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<RockArt>("Rock art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Uncommon;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.DestructiveRed;
        }

        protected override CardInfoStat[] CardStats()
        {
            return
            [
                Stat("Every 3rd bullet", "Stun 0.75s"),
                Stat("Damage", "+30%"),
                Stat("ATKSPD", "-60%", false)
            ];
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.damage = 1.3f;
            gun.attackSpeed = 1.6f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            player.gameObject.GetOrAddComponent<RockMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // The counter lives on until the last copy is removed, so removing one of several
            // copies keeps the rhythm.
            if (Count(player, Card) <= 1)
                Destroy(player.GetComponent<RockMono>());
        }

        internal static void OnShot(Player player, GameObject bullet)
        {
            var mono = player.GetComponent<RockMono>();
            if (mono != null && mono.NextIsRock())
                RockBullet.Make(bullet);
        }
    }

    /// Player-level, not gun-level: the count runs over all of the player's bullets.
    public class RockMono : MonoBehaviour
    {
        private int _bullets;

        public bool NextIsRock()
        {
            // The count never resets while the component exists: shots 3, 6, 9 and so on are
            // rocks.
            _bullets++;
            return _bullets % Rock.EveryNthBullet == 0;
        }
    }

    /// Rock art in the bullet's place: a tint and a slow spin.
    public class RockBullet : MonoBehaviour
    {
        private const float SpinSpeed = 540f; // Degrees per second: a tumbling stone.
        private const float LookScale = 1.8f; // Art size relative to the bullet's width.

        /// <summary>
        /// Set on the first stun, so one rock bullet never stuns twice.
        /// </summary>
        public bool Used;

        private SpriteRenderer _rock;
        private float _angle;
        private float _spriteSize = 1f;

        public static void Make(GameObject bullet)
        {
            var look = bullet.AddComponent<RockBullet>();
            BulletLook.Paint(bullet, Rock.Stone);
            // The art replaces all of the bullet's drawing but its trails and lines.
            foreach (var drawn in bullet.GetComponentsInChildren<Renderer>(true))
                if (drawn is not TrailRenderer && drawn is not LineRenderer)
                    drawn.enabled = false;
            var sprite = CardArt.Sprite("rock");
            look._rock = Sprites.Create("Rock bullet", sprite, bullet.transform.position,
                1f, Color.white, 60); // White, not Stone: sprites carry their own colours.
            // The largest side of the sprite's bounds, which lets LateUpdate size the art from the
            // bullet width whatever the sprite's pixel size.
            look._spriteSize = sprite != null ? Mathf.Max(sprite.bounds.size.x, sprite.bounds.size.y) : 1f;
            look._angle = Random.Range(0f, 360f);
        }

        private void LateUpdate()
        {
            if (_rock == null)
                return;
            // Counting down turns the rock clockwise, 1.5 turns per second.
            _angle -= SpinSpeed * Time.deltaTime;
            _rock.transform.position = transform.position;
            _rock.transform.rotation = Quaternion.Euler(0f, 0f, _angle);
            // Scale from the art's own size.
            _rock.transform.localScale = Vector3.one * (BulletWidth() * LookScale / _spriteSize);
        }

        private float BulletWidth()
        {
            var trail = GetComponent<RayCastTrail>();
            // A trail size of 0.1 gives 0.2, raised to the 0.3 floor.
            return trail != null ? Mathf.Max(0.3f, trail.size * 2f) : 0.6f; // No trail: a fixed width.
        }

        /// <summary>
        /// Both OnDisable and OnDestroy remove the art. Remove nulls _rock, so the second call does
        /// nothing and only one puff appears.
        /// </summary>
        private void OnDisable()
        {
            Remove();
        }

        private void OnDestroy()
        {
            Remove();
        }

        private void Remove()
        {
            if (_rock != null)
            {
                Smoke.Puff(_rock.transform.position, 0.5f);
                Destroy(_rock.gameObject);
                _rock = null;
            }
        }
    }

    /// The stun: on an unblocked hit on a player of another team.
    [HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.RPCA_DoHit))]
    static class RockStunPatch
    {
        private static void Postfix(ProjectileHit __instance, Vector2 hitPoint, int viewID, bool wasBlocked)
        {
            var rock = __instance.GetComponent<RockBullet>();
            var owner = __instance.ownPlayer;
            // Used, blocked and view-less hits, and bullets with no owner, are skipped before any
            // lookup.
            if (rock == null || rock.Used || wasBlocked || viewID == -1 || owner == null)
                return;
            var view = PhotonNetwork.GetPhotonView(viewID);
            var target = view != null ? view.GetComponent<Player>() : null;
            // Teammates and dead players are ignored without marking the rock used, so it can
            // still stun a later target.
            if (target == null || target.teamID == owner.teamID || target.data.dead)
                return;
            rock.Used = true;
            // The stun and the "BONK!" effect share StunTime, so the effect lasts exactly as long
            // as the stun.
            target.data.stunHandler.AddStun(Rock.StunTime);
            Sounds.Play(Sounds.Punch, hitPoint, 0.6f, 1f);
            LanroRex.Instance.StartCoroutine(Boxer.Bam(target, hitPoint, Rock.StunTime, "BONK!", new Color(0.85f, 0.82f, 0.75f)));
        }
    }
}
