/*
 * Blocking sends one throw to every client, and each client flies its own copy of the shell as a
 * FlashbangProjectile stored under a key made from the player id and a throw count. A
 * FlashbangProjectile passes its stop to Bang only on the client whose view IsMine for the owner,
 * and Bang decides the result there. That client then sends RPCA_Bang, which on every client
 * removes the shell by its key, plays the sound and smoke, and either freezes the chosen enemy or
 * raises an iceberg. OnPointStart removes every iceberg when a point starts.
 */
using System;
using System.Collections.Generic;
using ModdingUtils.MonoBehaviours;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LanroRex.Art;
using LanroRex.Effects;
using TeltelinHazards.Buildup;
using UnboundLib;
using UnboundLib.Networking;
using Object = UnityEngine.Object;

namespace LanroRex.Cards
{
    public class FrostGrenade : ChaosCard
    {
        public static CardInfo Card;

        public const float Cooldown = 8f;
        public const float IceTime = 6f;
        public const float SlowMultiplier = 0.5f;
        public const float JumpMultiplier = 0.5f;
        /// <summary>
        /// World distance used twice: the reach of an iceberg's slow beyond its surface, and how
        /// far behind the stop point Bang starts its surface ray.
        /// </summary>
        public const float Nearby = 1f;
        public const float RootTime = 3f;
        /// <summary>
        /// Scales the whole berg; Width and Height are the picture's local size and match the
        /// Outline's span of 4.4 and its peak of 3.2.
        /// </summary>
        public const float Size = 1.5f;
        public const float Width = 4.4f;
        public const float Height = 3.2f;
        public static readonly Color Ice = new Color(0.65f, 0.9f, 1f);

        /// <summary>
        /// Its own cooldown: each extra copy halves it.
        /// </summary>
        internal static float CooldownFor(Player player)
        {
            // The exponent never drops below zero. For example, a Count of 3 gives 8 × 0.5² = 2
            // seconds, and a Count of 0 or 1 gives the full 8.
            return Cooldown * Mathf.Pow(0.5f, Mathf.Max(0, Count(player, Card) - 1));
        }

        /// <summary>
        /// The iceberg's outline in its own local space, left to right along the ground.
        /// </summary>
        internal static readonly Vector2[] Outline =
        {
            new Vector2(-2.2f, 0f), new Vector2(-1.7f, 1.2f), new Vector2(-1f, 1.5f),
            new Vector2(-0.35f, 3.2f), new Vector2(0.45f, 2.4f), new Vector2(1.15f, 2.75f), new Vector2(2.2f, 0f)
        };

        protected override string GetTitle()
        {
            return "Frost Grenade";
        }

        protected override string GetDescription()
        {
            return "Blocking throws a frost grenade at your cursor. It raises an iceberg that slows anyone on or near it, you too. A direct hit freezes until damaged.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<FrostGrenadeArt>("Frost Grenade art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Uncommon;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.ColdBlue;
        }

        protected override CardInfoStat[] CardStats()
        {
            return new[] { Stat("HP", "+30%", true), Stat("Damage", "+15%", true), Stat("Iceberg slow", "50%", true), Stat("Direct freeze", "3s", true), Stat("Cooldown", "8s", false) };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // These multipliers match the listed +30% HP and +15% damage.
            statModifiers.health = 1.3f;
            gun.damage = 1.15f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // GetOrAddComponent means every copy of the card shares one FrostGrenadeMono.
            player.gameObject.GetOrAddComponent<FrostGrenadeMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // The shared component stays while Count reports more than one copy.
            if (Count(player, Card) <= 1)
            {
                Destroy(player.GetComponent<FrostGrenadeMono>());
            }
        }

        internal static System.Collections.IEnumerator OnPointStart(UnboundLib.GameModes.IGameModeHandler gm)
        {
            Iceberg.ClearAll();
            yield break;
        }
    }

    public class FrostGrenadeMono : MonoBehaviour
    {
        /// <summary>
        /// Static, so RPCA_Bang can find a shell by key on any client. The key is unique per throw
        /// because _throws only increases.
        /// </summary>
        static readonly Dictionary<string, FlashbangProjectile> Flying = new Dictionary<string, FlashbangProjectile>();
        Player _player;
        float _readyAt;
        int _throws;

        void Start()
        {
            _player = GetComponent<Player>();
            // OnDestroy removes this handler again, so the block event never calls a destroyed
            // component.
            _player.data.block.BlockAction += OnBlock;
        }

        void OnDestroy()
        {
            if (_player != null)
            {
                _player.data.block.BlockAction -= OnBlock;
            }
        }

        void OnBlock(BlockTrigger.BlockTriggerType trigger)
        {
            // Only the owner's client throws. The cooldown is set before the RPC, so further
            // blocks inside the window are dropped.
            if (!_player.data.view.IsMine || Time.time < _readyAt || _player.data.dead)
            {
                return;
            }
            _readyAt = Time.time + FrostGrenade.CooldownFor(_player);

            Vector2 aim = _player.data.aimDirection;
            // A near zero aim falls back to throwing right.
            Vector2 direction = aim.sqrMagnitude > 0.01f ? aim.normalized : Vector2.right;
            // The shell uses the gun's bullet gravity and 1.5 times its speed.
            FlashbangMono.BaseBullet(_player.data.weaponHandler.gun, out float speed, out float gravity);

            // _throws++ gives ids 0, 1, 2 and so on. The id also picks the spin direction: even
            // ids spin one way and odd ids the other.
            NetworkingManager.RPC(typeof(FrostGrenadeMono), nameof(RPCA_Throw),
                _player.playerID, _throws++, (Vector2) _player.transform.position, direction * speed * 1.5f, gravity);
        }

        [UnboundRPC]
        static void RPCA_Throw(int playerId, int throwId, Vector2 start, Vector2 velocity, float gravity)
        {
            Player owner = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            if (owner == null)
            {
                return;
            }

            Sprite sprite = CardArt.Sprite("frostgrenade");
            SpriteRenderer picture = Sprites.Create("Frost grenade picture", sprite, start, 1f, Color.white, 60);
            // Scales the picture to one world unit tall, or leaves it at scale 1 when the sprite
            // is missing.
            picture.transform.localScale = Vector3.one * (sprite != null ? 1f / sprite.bounds.size.y : 1f);

            GameObject shell = new GameObject("Frost grenade");
            shell.transform.position = start;
            picture.transform.SetParent(shell.transform, true);

            FlashbangProjectile projectile = shell.AddComponent<FlashbangProjectile>();
            // Zero sweep and flight time keep the FlashbangProjectile defaults.
            projectile.Init(owner, picture.transform, velocity, gravity, $"{playerId}:{throwId}", throwId, Bang, 0f, 0f);
            Flying[projectile.Key] = projectile;
        }

        /// <summary>
        /// Runs only on the owner's client. It picks at most one enemy to freeze and moves the
        /// landing point onto a surface, then sends both to all clients.
        /// </summary>
        static void Bang(FlashbangProjectile projectile, Vector2 at)
        {
            Player owner = projectile.Owner;
            int frozen = -1;
            float closest = float.MaxValue;
            foreach (Player player in PlayerManager.instance.players)
            {
                if (player == null || player.data.dead || player.teamID == owner.teamID)
                {
                    continue;
                }
                // The distance is measured to the body's edge. For example, a centre 1.0 away with
                // body radius 0.5 gives 0.5, which is within 0.6 and counts as a direct hit. The
                // owner's team is never picked.
                float distance = Vector2.Distance(player.transform.position, at) - Thrown.BodyRadius(player);
                if (distance <= 0.6f && distance < closest)
                {
                    closest = distance;
                    frozen = player.playerID;
                }
            }

            Vector2 normal = Vector2.zero;
            Vector2 direction = projectile.Velocity.sqrMagnitude > 0.01f ? projectile.Velocity.normalized : Vector2.down;
            int mask = Thrown.WallMask(owner);
            float nearest = float.MaxValue;
            // The ray starts 1 unit back along the flight and runs 2 units, so it covers a surface
            // up to 1 unit before or past the stop point. Triggers and players are skipped.
            foreach (RaycastHit2D hit in Physics2D.RaycastAll(at - direction * FrostGrenade.Nearby, direction, FrostGrenade.Nearby + 1f, mask))
            {
                if (!hit || hit.distance <= 0f || hit.distance >= nearest || hit.collider.isTrigger)
                {
                    continue;
                }
                if (hit.transform.root.GetComponent<Player>() != null)
                {
                    continue;
                }
                nearest = hit.distance;
                normal = hit.normal;
                at = hit.point;
            }

            // A frozen value of -1 means nobody was caught. A zero normal tells Iceberg.Create to
            // search downward for a floor.
            NetworkingManager.RPC(typeof(FrostGrenadeMono), nameof(RPCA_Bang), owner.playerID, projectile.Key, at, normal, frozen);
        }

        [UnboundRPC]
        static void RPCA_Bang(int playerId, string key, Vector2 at, Vector2 normal, int frozenId)
        {
            if (Flying.TryGetValue(key, out FlashbangProjectile projectile))
            {
                // Each client removes and destroys its own copy of the shell. A key that is not
                // found is simply passed over.
                Flying.Remove(key);
                if (projectile != null)
                {
                    Destroy(projectile.gameObject);
                }
            }

            Sounds.Play(Sounds.Flashbang, at, 1.5f, 0.6f);
            Smoke.Puff(at, 0.8f);

            Player owner = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            Player frozen = frozenId >= 0 ? PlayerManager.instance.players.Find(p => p.playerID == frozenId) : null;
            if (frozen != null)
            {
                // A caught player who is dead or immune gets neither the freeze nor an iceberg,
                // since the iceberg is only raised when no player was caught.
                if (!frozen.data.dead && !ChainCC.Immune(frozen))
                {
                    LanroRex.Log.LogInfo($"Frost Grenade: player {frozenId} frozen for {FrostGrenade.RootTime}s");
                    Frozen.Apply(frozen, FrostGrenade.RootTime);
                }
            }
            else
            {
                Iceberg.Create(at, normal, owner);
            }
        }
    }
}
