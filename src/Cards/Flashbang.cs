/*
 * The card gives move speed and a shorter block cooldown, and adds one FlashbangMono to the
 * player. On a block, the owning client aims, derives a velocity from the gun's first projectile,
 * and broadcasts RPCA_Throw. Every client then builds a FlashbangProjectile under the key
 * "playerId:throwId" and stores it in Flying. Bang is handed to the projectile as its callback and
 * broadcasts RPCA_Bang. On every client, RPCA_Bang removes and destroys that projectile and runs
 * Burst. Burst plays the sound, draws an expanding ring, and slows and blinds the living players
 * in range.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LanroRex.Art;
using LanroRex.Effects;
using ModdingUtils.AIMinion.Extensions;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    public class Flashbang : ChaosCard
    {
        public static CardInfo Card;
        /// <summary>
        /// Cooldown for a single copy. CooldownFor gives 4s with two copies and 2s with three.
        /// </summary>
        public const float Cooldown = 8f;
        /// <summary>
        /// A multiplier of 1.2, which the stats show as +20%.
        /// </summary>
        public const float MoveSpeed = 1.2f;
        public const float BlindTime = 2f;
        /// <summary>
        /// The stats show 0.5 as "50%".
        /// </summary>
        public const float SlowMultiplier = 0.5f;
        /// <summary>
        /// The thrown velocity is the gun's base bullet speed times 1.5.
        /// </summary>
        public const float ThrowSpeedMultiplier = 1.5f;
        public const float Radius = 8f;
        public const float MaxFlight = 2f;

        // Each extra copy halves the cooldown.
        internal static float CooldownFor(Player player) => Cooldown * Mathf.Pow(0.5f, Mathf.Max(0, ChaosCard.Count(player, Card) - 1));

        protected override string GetTitle() => "Flashbang";
        protected override string GetDescription() =>
            "Blocking throws a flashbang at your cursor. Anyone near the bang can't see and is slowed, you too.\n<color=#FFD24A>Combo with Concussion Grenade</color>";
        protected override GameObject GetCardArt() => CardArt.Template<FlashbangArt>("Flashbang art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.TechWhite;
        protected override CardInfoStat[] CardStats() => new[]
        {
            ChaosCard.Stat("Block CD", "-20%", true),
            ChaosCard.Stat("Move speed", $"+{Mathf.Round((MoveSpeed - 1f) * 100f)}%", true),
            ChaosCard.Stat("Blind", $"{BlindTime}s", true), ChaosCard.Stat("Slow", $"{Mathf.RoundToInt(SlowMultiplier * 100f)}%", true),
            ChaosCard.Stat("Cooldown", $"{Cooldown}s", false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            statModifiers.movementSpeed = MoveSpeed;
            // 0.8 matches the "-20%" shown on the card.
            block.cdMultiplier = 0.8f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // GetOrAddComponent keeps one mono per player however many copies are held, and
            // CooldownFor counts the copies.
            player.gameObject.GetOrAddComponent<FlashbangMono>();
            Combos.MergeSoon(player);
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // The mono is removed only when at most one copy is counted, so earlier removals keep
            // it.
            if (ChaosCard.Count(player, Card) <= 1)
                Destroy(player.GetComponent<FlashbangMono>());
        }
    }

    // Blocking throws a flashbang along the aim at the gun's base bullet speed; its bang blinds and slows everyone near it.
    public class FlashbangMono : MonoBehaviour
    {
        /// <summary>
        /// Used when the gun has no first projectile with a usable MoveTransform.
        /// </summary>
        private const float FallbackSpeed = 60f;
        private const float FallbackGravity = 30f;

        private Player _player;
        /// <summary>
        /// Time from which the next block may throw again.
        /// </summary>
        private float _readyAt;
        /// <summary>
        /// Per-player throw counter that makes each projectile key unique.
        /// </summary>
        private int _throws;

        private void Start()
        {
            _player = GetComponent<Player>();
            _player.data.block.BlockAction += OnBlock;
        }

        private void OnDestroy()
        {
            // Guarded because Start may never have run.
            if (_player != null)
                _player.data.block.BlockAction -= OnBlock;
        }

        private void OnBlock(BlockTrigger.BlockTriggerType trigger)
        {
            // Only the owning client throws, so the RPC goes out once per block.
            if (!_player.data.view.IsMine || Time.time < _readyAt || _player.data.dead)
                return;
            _readyAt = Time.time + Flashbang.CooldownFor(_player);
            var aim = (Vector2)_player.data.aimDirection;
            // An aim with almost no length falls back to throwing right.
            var dir = aim.sqrMagnitude > 0.01f ? aim.normalized : Vector2.right;
            BaseBullet(_player.data.weaponHandler.gun, out var speed, out var gravity);
            // The post-increment means the first throw has id 0.
            NetworkingManager.RPC(typeof(FlashbangMono), nameof(RPCA_Throw), _player.playerID, _throws++, (Vector2)_player.transform.position,
                dir * speed * Flashbang.ThrowSpeedMultiplier, gravity);
        }

        internal static void BaseBullet(Gun gun, out float speed, out float gravity)
        {
            speed = FallbackSpeed;
            gravity = FallbackGravity;
            var prefab = gun != null && gun.projectiles != null && gun.projectiles.Length > 0 ? gun.projectiles[0].objectToSpawn : null;
            var move = prefab != null ? prefab.GetComponent<MoveTransform>() : null;
            if (move != null && move.localForce.magnitude > 1f)
            {
                // Speed scaled by m and gravity by m² trace the same path, m times faster. For
                // example, force 50 and multiplier 1.2 give speed 60, and gravity 20 becomes 28.8.
                speed = move.localForce.magnitude * move.multiplier;
                gravity = move.gravity * move.multiplier * move.multiplier;
            }
        }

        [UnboundRPC]
        private static void RPCA_Throw(int playerId, int throwId, Vector2 start, Vector2 velocity, float gravity)
        {
            var player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            // A player who can't be found on this client gets no grenade.
            if (player == null)
                return;
            // Same picture as the card's art.
            var texture = CardArt.Sprite("flashbang");
            const float half = 0.55f;
            var sprite = Sprites.Create("Flashbang picture", texture, start, 1f, UnityEngine.Color.white, 60);
            // Scaled so the picture is 1.1 world units tall (twice the half height).
            sprite.transform.localScale = Vector3.one * (texture != null ? half * 2f / texture.bounds.size.y : 1f);
            // The sprite is a child of a separate root, and the projectile component sits on the
            // root.
            var root = new GameObject("Flashbang");
            root.transform.position = start;
            sprite.transform.SetParent(root.transform);
            var projectile = root.AddComponent<FlashbangProjectile>();
            projectile.Init(player, sprite.transform, velocity, gravity, $"{playerId}:{throwId}", throwId, Bang);
            // Each client builds the same key from the RPC's arguments, so RPCA_Bang can find the
            // matching projectile on each of them.
            Flying[projectile.Key] = projectile;
        }

        [UnboundRPC]
        private static void RPCA_Bang(int playerId, string key, Vector2 at, float blindTime)
        {
            // If the key isn't found, the burst still happens.
            if (Flying.TryGetValue(key, out var projectile))
            {
                Flying.Remove(key);
                // The Unity null check also catches a projectile that was already destroyed.
                if (projectile != null)
                    Destroy(projectile.gameObject);
            }
            Burst(at, Flashbang.Radius, blindTime, 1f);
        }

        /// <summary>
        /// Runs on each client. The slow hits every living player in range, the thrower included.
        /// Immune players are slowed but not blinded.
        /// </summary>
        internal static void Burst(Vector2 at, float radius, float blindTime, float pitch)
        {
            Sounds.Play(Sounds.Flashbang, at, pitch);
            // The coroutine runs on the plugin instance because this static method has no
            // component of its own.
            LanroRex.Instance.StartCoroutine(Flash(at, radius));
            foreach (var player in PlayerManager.instance.players)
            {
                if (player.data.dead || Vector2.Distance(player.transform.position, at) > radius)
                    continue;
                // Applied before the immunity check.
                FlashbangSlow.Apply(player, blindTime);
                if (ChainCC.Immune(player))
                    continue;
                ChainCC.MarkBlind(player, blindTime);
                // Only the blinded player's own screen goes white.
                if (player.data.view.IsMine && !player.data.GetAdditionalData().isAIMinion)
                {
                    LanroRex.Log.LogInfo($"Flashbang: player {player.playerID} blinded for {blindTime}s");
                    Whiteout.Show(blindTime);
                }
            }
        }

        internal static void Bang(FlashbangProjectile projectile, Vector2 at)
        {
            const float blindTime = Flashbang.BlindTime
                ;
            // Sends the owner's id and the projectile's key so each client can remove the matching
            // projectile.
            NetworkingManager.RPC(typeof(FlashbangMono), nameof(RPCA_Bang), projectile.Owner.playerID, projectile.Key, at, blindTime);
        }

        // A white ring that expands and fades — a flashbang's trademark bang.
        private static IEnumerator Flash(Vector2 center, float radius)
        {
            var disc = Sprites.Create("Flashbang flash", Sprites.Circle, center, 0.1f, new UnityEngine.Color(1f, 1f, 1f, 0.8f), 55);
            for (var t = 0f; t < 0.3f; t += Time.deltaTime)
            {
                var k = t / 0.3f;
                // The scale grows from 1 to twice the radius, eased by a square root. With radius
                // 8, it is already 8.5 after 0.075s.
                disc.transform.localScale = Vector3.one * Mathf.Lerp(1f, radius * 2f, Mathf.Sqrt(k));
                disc.color = new UnityEngine.Color(1f, 1f, 1f, 0.8f * (1f - k));
                yield return null;
            }
            Destroy(disc.gameObject);
        }

        /// <summary>
        /// Static and shared by all players, keyed by "playerId:throwId". Entries leave only
        /// through RPCA_Bang.
        /// </summary>
        private static readonly Dictionary<string, FlashbangProjectile> Flying = new Dictionary<string, FlashbangProjectile>();
    }
}
