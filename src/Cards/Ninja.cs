using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using LanroRex.Art;
using Photon.Pun;
using RarityLib.Utils;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;
using Random = UnityEngine.Random;

namespace LanroRex.Cards
{
    // A gun that is a melee weapon: speed is the reach, size is the width, and bullet cards still apply.
    // The gun is drawn as a katana. Blocking dash-slashes in your aim.
    public class Ninja : ChaosCard
    {
        public static CardInfo Card;

        // minimum time between slashes
        public const float SlashTime = 0.25f;

        /// <summary>
        /// RangeOf keeps reach between this and MaxRange: speed 1 gives 3.5, speed 4 gives 7, and
        /// from about 5.2 up it stays 8.
        /// </summary>
        public const float Range = 3.5f;
        public const float MaxRange = 8f;
        public const float HitWidth = 1.2f;

        // how much wider the swing gets per point of bullet size
        public const float WidthPerSize = 3f;
        /// <summary>
        /// WidthOf keeps width between HitWidth and this: size 0.5 gives 1.2 + 1.5 = 2.7, and from
        /// about 0.77 up it stays 3.5.
        /// </summary>
        public const float MaxWidth = 3.5f;

        // reach for a gun, given its projectile speed
        internal static float RangeOf(Gun gun)
            => Mathf.Clamp(Range * Mathf.Sqrt(Mathf.Max(0f, gun.projectileSpeed)), Range, MaxRange);

        // width of the hit: the slash's own line plus whatever the bullet size adds
        internal static float WidthOf(Gun gun)
            => Mathf.Clamp(HitWidth + Mathf.Max(0f, gun.size) * WidthPerSize, HitWidth, MaxWidth);

        /// <summary>
        /// Upper bound only; DashLength cuts it short at walls.
        /// </summary>
        public const float DashDistance = 9f;
        public const float DashTime = 0.12f;
        public const float DashExitSpeed = 20f;

        /// <summary>
        /// How far a player may be from the dash's line and still be hit.
        /// </summary>
        public const float DashHitWidth = 1.5f;

        protected override string GetTitle() => "Ninja";

        protected override string GetDescription()
            => "Your gun is a katana: bullet cards still apply, speed = reach, size = width. Slashes cut bullets. Block to dash-slash.";

        protected override GameObject GetCardArt() => CardArt.Template<NinjaArt>("Ninja art");

        protected override CardInfo.Rarity GetRarity() => ModdedRarity("Epic", CardInfo.Rarity.Rare);

        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;
        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Damage", "+80%"),
            Stat("Speed", "+125%"),
            Stat("Jumps", "+2"),
            Stat("Jump height", "+50%"),
            Stat("Block CD", "-60%"),
            Stat("Range", "Melee", positive: false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            // Keep these in step with CardStats: 1.8 shows as +80%, 2.25 as +125%, 0.4 as -60%.
            gun.damage = 1.8f;
            statModifiers.movementSpeed = 2.25f;
            statModifiers.numberOfJumps = 2;
            statModifiers.jump = 1.5f;
            block.cdMultiplier = 0.4f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // GetOrAdd keeps a second copy from adding a second mono.
            player.gameObject.GetOrAddComponent<NinjaMono>();
        }

        // only the last copy of the card takes the katana away
        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // While another copy remains, the mono stays, so losing one copy keeps the katana.
            if (Count(player, Card) <= 1)
                Object.Destroy(player.GetComponent<NinjaMono>());
        }

        // our own mono if this gun's player has the card
        internal static NinjaMono Of(Gun gun)
            => gun != null && gun.player != null ? gun.player.GetComponent<NinjaMono>() : null;
    }

    // Hides the real gun and everything drawn on it, and carries a katana in its place. Slashes with
    // every shot and dashes on block.
    public class NinjaMono : MonoBehaviour
    {
        private const float KatanaLength = 2.6f;

        private Player _player;
        private Gun _gun;
        private readonly List<Renderer> _gunSprites = new List<Renderer>();
        private readonly List<Canvas> _gunCanvases = new List<Canvas>();

        [HideWhenVanished]
        private SpriteRenderer _katana;
        private float _dashStart = -1f;
        private Vector2 _dashFrom;
        private Vector2 _dashTo;
        private float _lastSlash = -1f;

        private static readonly AccessTools.FieldRef<PlayerVelocity, Vector2> Velocity =
            AccessTools.FieldRefAccess<PlayerVelocity, Vector2>("velocity");

        private void Start()
        {
            _player = GetComponent<Player>();
            // Unsubscribed in OnDestroy, so the block event never calls into a destroyed mono.
            _player.data.block.BlockAction += OnBlock;
            _gun = _player.data.weaponHandler.gun;

            Renderer visual = null;
            var real = _gun.transform.root;

            // everything drawn under the gun's root that isn't part of the player itself
            foreach (var r in real.GetComponentsInChildren<Renderer>(true))
            {
                // The root can be the player itself; skipping its own renderers keeps hiding the
                // gun from hiding the player.
                if (r.transform.IsChildOf(transform)) continue;

                // the first sprite sets the katana's sorting
                if (visual == null && r is SpriteRenderer)
                    visual = r;

                _gunSprites.Add(r);
            }
            foreach (var c in real.GetComponentsInChildren<Canvas>(true))
                if (!c.transform.IsChildOf(transform)) _gunCanvases.Add(c);

            // drawn just above the gun's own sprite, on its sorting layer
            var sprite = CardArt.Sprite("katana");
            _katana = Sprites.Create("Ninja katana", sprite, _gun.transform.position,
                1f, Color.white, visual != null ? visual.sortingOrder + 1 : 20);
            if (visual != null)
                _katana.sortingLayerID = visual.sortingLayerID;

            // parent before the scale, and divide out the gun's own scale so the blade is always KatanaLength long
            _katana.transform.SetParent(_gun.transform, true);
            // Sprite 1.3 wide on a gun of world scale 2 gives 2 / 2 = 1 locally, and the blade is
            // 2.6 long in the world; the 0.01 floor avoids dividing by zero.
            _katana.transform.localScale = Vector3.one * (sprite != null ? KatanaLength / sprite.bounds.size.x : 1f)
                / Mathf.Max(0.01f, _gun.transform.lossyScale.x);
        }

        private void OnDestroy()
        {
            if (_player != null) _player.data.block.BlockAction -= OnBlock;

            // Undo the hiding, so the gun shows again once the katana is gone.
            foreach (var r in _gunSprites)
                if (r != null) r.enabled = true;
            foreach (var c in _gunCanvases)
                if (c != null) c.enabled = true;
            if (_katana != null) Object.Destroy(_katana.gameObject);
        }

        private void LateUpdate()
        {
            if (_gun == null || _katana == null) return;

            // keep the real gun hidden
            foreach (var r in _gunSprites)
                if (r != null) r.enabled = false;
            foreach (var c in _gunCanvases)
                if (c != null) c.enabled = false;

            // the blade sits off to the side of the aim and turns with it
            var dir = AimOf(_gun);
            // Aiming right (1,0) turns the side to (0,1): the blade sits 0.78 above the gun,
            // rotated 90 degrees; aiming left mirrors this.
            float extra = dir.x >= 0f ? 90f : -90f;
            var side = (Vector2)(Quaternion.Euler(0f, 0f, extra) * dir);
            _katana.transform.position = _gun.transform.position + (Vector3)(side * KatanaLength * 0.3f);
            _katana.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg + extra);
        }

        // whatever the gun is pointing with right now
        private static Vector2 AimOf(Gun gun)
        {
            Vector2 a = gun.shootPosition != null ? (Vector2)gun.shootPosition.forward : Vector2.right;
            // A zero forward falls back to right, so callers always get a unit vector.
            return a.sqrMagnitude > 0.0001f ? a.normalized : Vector2.right;
        }
        private void OnBlock(BlockTrigger.BlockTriggerType trigger)
        {
            // Only the owner starts the dash; the RPC carries it to everyone else.
            if (!_player.data.view.IsMine || _player.data.dead) return;

            // only real blocks, and not while Apex Predator owns the block
            if (trigger != BlockTrigger.BlockTriggerType.Default || GetComponent<ApexPredatorMono>() != null) return;

            var aim = (Vector2)_player.data.aimDirection;
            // An aim that is close to zero falls back to the gun's own direction.
            var dir = aim.sqrMagnitude > 0.01f ? aim.normalized : AimOf(_gun);

            var from = (Vector2)_player.transform.position;
            // walls end it: no clipping past the surface
            var to = from + dir * DashLength(_player, from, dir, Ninja.DashDistance);
            _dashFrom = from;
            _dashTo = to;
            // Fixed time, because FixedUpdate drives the dash.
            _dashStart = Time.fixedTime;

            // With damage 1.8 and multiplier 1 this is 99.
            float damage = 55f * _gun.damage * _gun.bulletDamageMultiplier;

            // The endpoints are sent so every client sweeps the same path.
            NetworkingManager.RPC(typeof(NinjaMono), nameof(RPCA_Dash), _player.playerID, from, to, damage);
        }

        // how far the player can go along dir before hitting something that isn't a player
        internal static float DashLength(Player player, Vector2 from, Vector2 dir, float max)
        {
            var collision = player.GetComponent<PlayerCollision>();
            if (collision == null) return max;

            float radius = RadiusOf(player);
            float length = max;
            foreach (var hit in Physics2D.CircleCastAll(from, radius, dir, max, collision.mask))
            {
                // Own colliders and other players are skipped; only what else is in the mask stops
                // the dash.
                if (hit.transform.root == player.transform.root) continue;
                if (hit.transform.GetComponentInParent<Player>() != null) continue;
                length = Mathf.Min(length, hit.distance);
            }
            // Stops 0.05 short of the surface; a hit closer than that gives 0.
            return Mathf.Max(0f, length - 0.05f);
        }

        internal static float RadiusOf(Player player)
        {
            var circle = player.GetComponent<CircleCollider2D>();
            return circle != null ? circle.radius * player.transform.localScale.x : 0.5f;
        }

        // moves the player along the dash, then lets go with a bit of speed in the dash's direction
        private void FixedUpdate()
        {
            if (_dashStart < 0f) return;

            if (_player.data.dead)
            {
                _dashStart = -1f;
                return;
            }

            // k goes from 0 to 1 over 0.12s; the position is set outright each step while velocity
            // is held at zero.
            float k = Mathf.Clamp01((Time.fixedTime - _dashStart) / Ninja.DashTime);
            var pos = Vector2.Lerp(_dashFrom, _dashTo, k);
            _player.transform.position = new Vector3(pos.x, pos.y, 0f);

            if (k < 1f)
            {
                Velocity(_player.data.playerVel) = Vector2.zero;
                return;
            }

            var line = _dashTo - _dashFrom;
            // On arrival the player leaves at 20 along the dash; a zero-length dash leaves with no
            // speed.
            Velocity(_player.data.playerVel) = line.sqrMagnitude > 0.0001f ? line.normalized * Ninja.DashExitSpeed : Vector2.zero;
            _dashStart = -1f;
        }

        // the whole dash: sound, smoke, streak and the hits along the path
        [UnboundRPC]
        private static void RPCA_Dash(int playerId, Vector2 from, Vector2 to, float damage)
        {
            var caster = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            if (caster == null) return;

            var line = to - from;
            // A zero-length dash has magnitude 0, so only players within 1.5 of its start are hit.
            var dir = line.sqrMagnitude > 0.0001f ? line.normalized : Vector2.right;
            Sounds.Play(Sounds.Slash, from, Random.Range(0.6f, 0.8f));
            Smoke.Puff(from, 0.6f);

            LanroRex.Instance.StartCoroutine(DashStreak(from, to));

            // the whole path is swept at once; each client hits only the players it owns
            foreach (var p in PlayerManager.instance.players)
            {
                if (p == caster || p.teamID == caster.teamID || p.data.dead) continue;
                // Each player is hit only by the client that owns it, so no one takes the hit
                // twice.
                if (!p.data.view.IsMine) continue;

                var pos = (Vector2)p.transform.position;
                // t is the nearest point on the dash segment, clamped to its ends.
                float t = Mathf.Clamp(Vector2.Dot(pos - from, dir), 0f, line.magnitude);
                if (Vector2.Distance(pos, from + dir * t) > Ninja.DashHitWidth) continue;

                p.data.healthHandler.CallTakeDamage(
                    dir * damage, pos, null, caster);
            }
        }

        // destroys enemy bullets in front of the player, within the swing's reach
        private void Deflect(Vector2 dir, float range, float width)
        {
            var center = (Vector2)_player.transform.position;

            foreach (var hit in Object.FindObjectsOfType<ProjectileHit>())
            {
                if (hit == null || hit.ownPlayer == null || hit.ownPlayer.teamID == _player.teamID) continue;

                var offset = (Vector2)hit.transform.position - center;
                float distance = offset.magnitude;
                // Within 1 unit a bullet counts as ahead from any side, which also avoids dividing
                // by a zero distance; past that it must be within 90 degrees of dir.
                bool ahead = distance < 1f || Vector2.Dot(offset / distance, dir) > 0f;

                // With range 3.5 and width 1.2 the reach is 4.5; at the caps, 8 and 3.5, it is
                // 11.3.
                if (distance <= range + width - 1.2f + 1f && ahead)
                {
                    Smoke.Puff(hit.transform.position, 0.3f);
                    Object.Destroy(hit.gameObject);
                }
            }
        }

        private static IEnumerator DashStreak(Vector2 from, Vector2 to)
        {
            var line = to - from;
            var streak = Sprites.Create("Ninja dash", Sprites.Circle, (from + to) / 2f, 1f, Color.white, 70);
            streak.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(line.y, line.x) * Mathf.Rad2Deg);

            const float time = 0.25f;
            for (var t = 0f; t < time; t += Time.deltaTime)
            {
                float n = t / time;
                // Never thinner than 0.5 along the dash, even for a very short one; the thickness
                // fades to zero over 0.25s.
                streak.transform.localScale = new Vector3(Mathf.Max(0.5f, line.magnitude), 0.35f * (1f - n), 1f);
                streak.color = new Color(1, 1, 1, 1 - n);
                yield return null;
            }

            Object.Destroy(streak.gameObject);
        }

        // every bullet is hidden, widened by the swing width and limited to the swing's reach; at most
        // one visible slash and deflect every 0.1s
        internal void OnBullet(GameObject bullet)
        {
            // Every bullet is hidden and bounded before the throttle below, so bullets that share
            // a slash are still limited.
            foreach (var r in bullet.GetComponentsInChildren<Renderer>(true))
                r.enabled = false;

            float range = Ninja.RangeOf(_gun);
            float width = Ninja.WidthOf(_gun);

            if (bullet.GetComponent<RayCastTrail>() is var trail && trail != null)
                trail.extraSize += width;

            bullet.AddComponent<NinjaBlade>().Range = range;

            // Bullets within 0.1s of each other share one slash sound, arc and deflect.
            if (Time.time - _lastSlash < 0.1f) return;
            _lastSlash = Time.time;

            var dir = (Vector2)bullet.transform.forward;
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : AimOf(_gun);

            Sounds.Play(Sounds.Slash, _player.transform.position, Random.Range(0.75f, 1.3f), 0.8f);

            LanroRex.Instance.StartCoroutine(Swing(_player.transform, _player.transform.position, dir, range));
            Deflect(dir, range, width);
        }

        // the sweeping arc; `follow` keeps it on the player while it swings
        internal static IEnumerator Swing(Transform follow, Vector2 center, Vector2 dir, float range)
        {
            // Range 3.5 gives 7 * 0.85 * 110 / 92, about 7.11 wide.
            float width = 2f * range * 0.85f * 110f / 92f;

            var arc = Sprites.Create("Ninja slash", CardArt.Sprite("slash"), center, 1f, Color.white, 70);
            var art = arc.sprite;
            // Without a sprite the width itself is the scale.
            float scale = art != null ? width / art.bounds.size.x : width;

            float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            float side = dir.x < 0f ? -1f : 1f;

            for (var t = 0f; t < 0.18f; t += Time.deltaTime)
            {
                float k = t / 0.18f;
                if (follow != null) arc.transform.position = follow.position;
                // Sweeps from +50 to -50 degrees, fast at first because of the square root; for a
                // leftward aim the side flips, and the y scale flips with it.
                arc.transform.rotation = Quaternion.Euler(0, 0, angle + side * Mathf.Lerp(50f, -50f, Mathf.Sqrt(k)));
                arc.transform.localScale = new Vector3(scale, scale * side, 1f);
                arc.color = new Color(1, 1, 1, 1 - k * k);
                yield return null;
            }

            Object.Destroy(arc.gameObject);
        }
    }

    // limits a bullet to the swing's reach, and swings again wherever it bounces
    public class NinjaBlade : MonoBehaviour
    {
        public float Range = Ninja.Range;

        private MoveTransform _move;
        private RayHitReflect _reflect;
        /// <summary>
        /// Before Start, any real bounce time counts as newer.
        /// </summary>
        private float _lastBounce = -10_000f;
        private float _start;

        private void Start()
        {
            _move = GetComponent<MoveTransform>();
            _reflect = GetComponent<RayHitReflect>();

            // record the baseline so an old bounce isn't counted
            if (_reflect != null) _lastBounce = _reflect.timeOfBounce;
        }

        private void Update()
        {
            // the bullet was consumed - nothing left to track
            if (_move == null)
            {
                // Without MoveTransform the whole bullet is destroyed.
                Destroy(gameObject);
                return;
            }

            // a bounce restarts the reach from where it bounced
            if (_reflect != null && _reflect.timeOfBounce > _lastBounce)
            {
                _lastBounce = _reflect.timeOfBounce;
                _start = _move.distanceTravelled;

                var velocity = (Vector2)_move.velocity;
                if (velocity.sqrMagnitude > 0.0001f)
                {
                    Sounds.Play(Sounds.Slash, transform.position, Random.Range(1.1f, 1.4f), 0.5f);
                    LanroRex.Instance.StartCoroutine(NinjaMono.Swing(
                        null, transform.position, velocity.normalized, Range));
                }
            }

            // Reach counts from the last bounce: Range 3.5 and a bounce at 2 removes the bullet at
            // 5.5.
            if (_move.distanceTravelled - _start >= Range)
                Destroy(gameObject);
        }
    }

    // every bullet of a katana gun goes through the mono
    [HarmonyPatch(typeof(Gun), "BulletInit")]
    internal static class NinjaBulletPatch
    {
        private static void Postfix(Gun __instance, GameObject bullet)
        {
            var mono = Ninja.Of(__instance);
            if (mono != null) mono.OnBullet(bullet);
        }
    }

    // the katana slashes at most once per SlashTime (scaled by attack speed), and then always goes through
    [HarmonyPatch(typeof(Gun), nameof(Gun.Attack))]
    internal static class NinjaCooldownPatch
    {
        private static readonly AccessTools.FieldRef<Gun, float> SinceAttack =
            AccessTools.FieldRefAccess<Gun, float>("sinceAttack");

        private static bool Prefix(Gun __instance, ref bool forceAttack, ref bool __result)
        {
            // Forced attacks and guns without a katana run unchanged.
            if (forceAttack || Ninja.Of(__instance) == null) return true;
            // With multiplier 2 the slash needs sinceAttack of at least 0.5; the 0.01 floor avoids
            // dividing by zero.
            if (SinceAttack(__instance) / Mathf.Max(0.01f, __instance.attackSpeedMultiplier) < Ninja.SlashTime)
            {
                // The original Attack is skipped and reports that nothing fired.
                __result = false;
                return false;
            }

            // Once the katana's own timer has passed, the attack runs as forced.
            forceAttack = true;
            return true;
        }
    }

    // a katana swings while you hold the button
    [HarmonyPatch(typeof(WeaponHandler), nameof(WeaponHandler.Attack))]
    internal static class NinjaHoldToSlashPatch
    {
        private static bool Prefix(WeaponHandler __instance)
        {
            var gun = __instance.gun;
            if (Ninja.Of(gun) == null) return true;

            var data = gun.player.data;
            // The gun's own Attack goes through NinjaCooldownPatch, which sets the pace of the
            // slashes.
            if (data.input.shootIsPressed && !data.isSilenced)
                gun.Attack(0f, false, 1f, 1f, true);

            // For a katana the original WeaponHandler.Attack never runs.
            return false;
        }
    }

    // a katana is held, not loaded
    [HarmonyPatch(typeof(GunAmmo), nameof(GunAmmo.Shoot))]
    internal static class NinjaAmmoPatch
    {
        private static bool Prefix(GunAmmo __instance)
        {
            // GunAmmo.Shoot is skipped for a katana gun, so no ammo is spent; other guns run it.
            return Ninja.Of(__instance.GetComponentInParent<Gun>()) == null;
        }
    }

    // no gunshot sound for a katana
    [HarmonyPatch(typeof(SoundImplementation.SoundGun), "PlayShot")]
    internal static class NinjaShotSoundPatch
    {
        /// <summary>
        /// parentGun is private and is read through a field ref.
        /// </summary>
        private static readonly AccessTools.FieldRef<SoundImplementation.SoundGun, Gun> ParentGun =
            AccessTools.FieldRefAccess<SoundImplementation.SoundGun, Gun>("parentGun");

        private static bool Prefix(SoundImplementation.SoundGun __instance)
        {
            return Ninja.Of(ParentGun(__instance)) == null;
        }
    }
}
