/*
 * Adds a card whose block throws powder kegs and which drops hot potatoes on enemies each point.
 * The owning client's DemolitionExpertMono turns a block into an RPCA_Throw broadcast. Only the
 * host spawns the keg, caps each thrower at MaxKegs, and a frame later launches it, attaching
 * ThrownKeg and making it ignore background colliders. ThrownKeg, on the host, detonates the keg
 * through PowderKegMono when it flies fast near a player or strikes a non-background collider at
 * 20 units per second or more. Point hooks spawn potatoes at the start and remove thrown kegs at
 * the end.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LanroRex.Art;
using TeltelinHazards;
using TeltelinHazards.Cards;
using TeltelinHazards.MapObjects;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    // Secret combo. Block throws a powder keg. Your bullets drop landmines. Each fight, a hot
    // potato lands on an enemy.
    public class DemolitionExpert : ChaosCard
    {
        /// <summary>
        /// Count(player, Card) drives the cooldown, the potato count and when the block component
        /// is removed.
        /// </summary>
        public static CardInfo Card;

        /// <summary>
        /// Base cooldown for one copy; two copies give 3s, three give 1.5s, and Max keeps a count
        /// of zero at the full 6s.
        /// </summary>
        public const float Cooldown = 6f;
        public const float KegSize = 1.5f;
        /// <summary>
        /// Cap on live thrown kegs per thrower, enforced in RPCA_Throw.
        /// </summary>
        public const int MaxKegs = 3;
        /// <summary>
        /// Fraction of the gun's base bullet speed used as throw speed.
        /// </summary>
        public const float ThrowSpeed = 0.8f;

        /// <summary>
        /// Thrown kegs keyed by thrower playerID, oldest first; only the host adds entries, every
        /// client clears it at point end.
        /// </summary>
        private static readonly Dictionary<int, List<GameObject>> Thrown = new Dictionary<int, List<GameObject>>();

        // Each extra copy halves the cooldown.
        internal static float CooldownFor(Player player) =>
            Cooldown * Mathf.Pow(0.5f, Mathf.Max(0, Count(player, Card) - 1));

        protected override string GetTitle() => "Demolition Expert";

        protected override string GetDescription() =>
            "Secret combo! Block: throw a powder keg (6s). Your bullets drop landmines.\n" +
            "Each fight, a hot potato lands on an enemy.";

        protected override GameObject GetCardArt() => CardArt.Template<DemolitionExpertArt>("Demolition Expert art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;

        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;

        public override bool GetEnabled() => false;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Damage", "+15%"),
            Stat("Bullet speed", "+100%"),
            Stat("HP", "+20%"),
            Stat("Bounces", "+1"),
            Stat("Block CD", "-15%"),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
            CharacterStatModifiers statModifiers, Block block)
        {
            // These match the stats list: +15% damage, double bullet speed, one bounce, +20% HP
            // and a 15% shorter block cooldown.
            gun.damage = 1.15f;
            gun.projectileSpeed = 2f;
            gun.reflects = 1;
            statModifiers.health = 1.2f;
            block.cdMultiplier = 0.85f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // One component per player, however many copies are held.
            player.gameObject.GetOrAddComponent<DemolitionExpertMono>();
            // In the sandbox only, the host spawns one potato on a random enemy two frames after
            // the card is added, rather than waiting for the next point.
            if (TestTools.InSandbox && HotPotato.IsHost)
                LanroRex.Instance.ExecuteAfterFrames(2, () => Bombs.Spawn(RandomEnemy(player)));
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // The component stays while Count still reports more than one copy.
            if (Count(player, Card) <= 1)
                Destroy(player.GetComponent<DemolitionExpertMono>());
        }

        internal static Player RandomEnemy(Player owner)
        {
            List<Player> all = PlayerManager.instance.players;
            // Prefers living players on another team.
            List<Player> enemies = all.Where(p => p != null && p != owner && p.teamID != owner.teamID && !p.data.dead).ToList();
            // With none, it falls back to any other player, dead or teammate; it returns null only
            // when the owner is alone.
            if (enemies.Count == 0) enemies = all.Where(p => p != null && p != owner).ToList();
            return enemies.Count > 0 ? enemies[UnityEngine.Random.Range(0, enemies.Count)] : null;
        }

        // One hot potato per copy held, on a random enemy, each point. Host only.
        internal static IEnumerator OnPointStart(IGameModeHandler gm)
        {
            // Example: a player with two copies gets two potatoes, each on an independently chosen
            // enemy, possibly the same one.
            if (HotPotato.IsHost && Card != null)
                foreach (Player player in PlayerManager.instance.players.ToList())
                    for (int i = Count(player, Card); i > 0; i--)
                    {
                        Player enemy = RandomEnemy(player);
                        if (enemy != null) Bombs.Spawn(enemy);
                    }
            yield break;
        }

        // The host removes every thrown keg at the end of a point.
        internal static IEnumerator OnPointEnd(IGameModeHandler gm)
        {
            if (HotPotato.IsHost)
                foreach (GameObject keg in Thrown.Values.SelectMany(l => l).ToList())
                    SurpriseDelivery.Remove(keg);
            // Every client clears its map, though only the host removes the kegs.
            Thrown.Clear();
            yield break;
        }

        [UnboundRPC]
        internal static void RPCA_Throw(int playerId, Vector2 from, Vector2 velocity)
        {
            // Sent to all clients but handled only by the host, which owns keg spawning.
            if (!HotPotato.IsHost) return;
            Player owner = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            if (owner == null) return;

            // Each thrower keeps at most MaxKegs kegs; the oldest goes first.
            GameObject keg = SurpriseDelivery.Spawn(true, from, KegSize, 1f);
            // No keg spawned means no entry and no launch.
            if (keg == null) return;
            if (!Thrown.TryGetValue(playerId, out List<GameObject> kegs))
                Thrown[playerId] = kegs = new List<GameObject>();
            // Destroyed kegs are pruned before the cap is checked. Example: with three live kegs,
            // a fourth throw removes the oldest.
            kegs.RemoveAll(k => k == null);
            kegs.Add(keg);
            while (kegs.Count > MaxKegs)
            {
                SurpriseDelivery.Remove(kegs[0]);
                kegs.RemoveAt(0);
            }
            LanroRex.Instance.StartCoroutine(Launch(keg, owner, velocity));
        }

        // Wait a frame for the spawned keg before launching it.
        private static IEnumerator Launch(GameObject keg, Player owner, Vector2 velocity)
        {
            yield return null;
            if (keg == null) yield break;
            Rigidbody2D rb = keg.GetComponent<Rigidbody2D>();
            if (rb != null)
            {
                // Made a free dynamic body with the thrown velocity and a random spin of up to 360
                // degrees per second either way.
                rb.isKinematic = false;
                rb.simulated = true;
                rb.velocity = velocity;
                rb.angularVelocity = UnityEngine.Random.Range(-360f, 360f);
            }
            // ThrownKeg exists only on the host, since only the host reaches this code.
            keg.AddComponent<ThrownKeg>().Owner = owner;

            // Pass straight through background geometry.
            Collider2D[] own = keg.GetComponentsInChildren<Collider2D>(true);
            // Counts background colliders for the log line.
            int passed = 0;
            // Every keg collider, inactive ones included, ignores the background colliders found
            // at launch; colliders created later are not covered.
            foreach (Collider2D other in FindObjectsOfType<Collider2D>())
            {
                if (other == null || !ThrownKeg.Background(other)) continue;
                passed++;
                foreach (Collider2D mine in own)
                    Physics2D.IgnoreCollision(mine, other, true);
            }
            LanroRex.Log.LogInfo($"Demolition Expert: keg thrown, passes through {passed} background colliders");
        }
    }

    // Throws a powder keg toward the cursor on block, once per cooldown.
    public class DemolitionExpertMono : MonoBehaviour
    {
        private Player _player;
        /// <summary>
        /// Time.time at which the next throw is allowed.
        /// </summary>
        private float _readyAt;

        private void Start()
        {
            _player = GetComponent<Player>();
            // Subscribed in Start and unsubscribed in OnDestroy, so removing the component stops
            // throws.
            _player.data.block.BlockAction += OnBlock;
        }

        private void OnDestroy()
        {
            if (_player != null) _player.data.block.BlockAction -= OnBlock;
        }

        // Only the owning client throws.
        private void OnBlock(BlockTrigger.BlockTriggerType trigger)
        {
            // Blocks during the cooldown or while dead do nothing and do not reset the timer.
            if (!_player.data.view.IsMine || _player.data.dead || Time.time < _readyAt) return;
            // The cooldown is read at each throw, so gaining copies shortens the next wait.
            _readyAt = Time.time + DemolitionExpert.CooldownFor(_player);

            Vector2 from = _player.transform.position;
            Vector2 direction = BatSwarmMono.CursorOnPlane() - from;
            // A cursor within 0.1 units of the player gives no usable aim, so the keg goes right.
            direction = direction.sqrMagnitude > 0.01f ? direction.normalized : Vector2.right;

            // Only the bullet speed is used.
            FlashbangMono.BaseBullet(_player.data.weaponHandler.gun, out float speed, out _);
            // Example: at scale 1 the keg starts 1.2 + 0.9 = 2.1 units out along the aim.
            Vector2 origin = from + direction * (1.2f * _player.transform.localScale.x + DemolitionExpert.KegSize * 0.6f);
            // The playerID lets the host find the owner for blast credit.
            NetworkingManager.RPC(typeof(DemolitionExpert), nameof(DemolitionExpert.RPCA_Throw),
                _player.playerID, origin, direction * speed * DemolitionExpert.ThrowSpeed);
        }
    }

    // Detonates a thrown keg when it hits a player or a wall hard enough. Host only.
    public class ThrownKeg : MonoBehaviour
    {
        /// <summary>
        /// Credited for the blast and spared contact for the keg's first 0.3s.
        /// </summary>
        public Player Owner;

        /// <summary>
        /// Seconds since the component was added.
        /// </summary>
        private float _since;
        /// <summary>
        /// Set once a detonation is committed; _pendingSince starts the one-second retry window.
        /// </summary>
        private bool _pending;
        private float _pendingSince;

        private void Update()
        {
            _since += Time.deltaTime;
            // Once the blast is committed, keep trying until the keg goes off.
            if (_pending)
            {
                TryDetonate();
                return;
            }
            // While moving fast, also detonate on getting near a player.
            Rigidbody2D rb = GetComponent<Rigidbody2D>();
            // Proximity checks run only on the host and at 20 units per second or more.
            if (!HotPotato.IsHost || rb == null || rb.velocity.magnitude < 20f) return;
            // Same radius as the offset used when placing the keg at a contact.
            float radius = transform.lossyScale.x * 0.6f;
            foreach (Player target in PlayerManager.instance.players)
            {
                if (target == null || target.data.dead) continue;
                if (target == Owner && _since < 0.3f) continue;
                // Example: a scale-1 player and a keg of lossyScale 1.5 trigger within 0.5 + 0.9 =
                // 1.4 units.
                float reach = 0.5f * target.transform.localScale.x + radius;
                if (Vector2.Distance(target.transform.position, transform.position) <= reach)
                {
                    Explode($"player {target.playerID}", rb.velocity.magnitude);
                    return;
                }
            }
        }

        /// <summary>
        /// Commits the blast; Update and OnCollisionEnter2D then skip their checks.
        /// </summary>
        private void Explode(string what, float speed)
        {
            LanroRex.Log.LogInfo($"Demolition Expert: keg hit {what} at {speed:F1} u/s");
            _pending = true;
            _pendingSince = Time.time;
            TryDetonate();
        }

        private void TryDetonate()
        {
            PowderKegMono keg = GetComponent<PowderKegMono>();
            // Damage comes from PlayerDps.Estimate for the owner, or 70 with no owner, who is then
            // passed as -1.
            if (keg != null && !keg.Exploded)
                keg.Detonate(Owner != null ? PlayerDps.Estimate(Owner) : 70f,
                    Owner != null ? Owner.playerID : -1);
            // Removed once detonated, if there is no PowderKegMono, or a second after the commit
            // even if Exploded never turned true.
            if (keg == null || keg.Exploded || Time.time - _pendingSince > 1f)
                Destroy(this);
        }

        // Backgrounds pass through; everything else is a wall, player or floor.
        internal static bool Background(Collider2D c) =>
            c.gameObject.layer == LayerMask.NameToLayer("BackgroundObject") ||
            (c.attachedRigidbody != null && c.attachedRigidbody.gameObject.layer == LayerMask.NameToLayer("BackgroundObject")) ||
            c.transform.root.name.Contains("BoxBackground") || c.name.Contains("BoxBackground") ||
            c.name.Contains("PhysBackg");

        private void OnCollisionEnter2D(Collision2D collision)
        {
            if (_pending) return; // the blast is already committed
            if (!HotPotato.IsHost) return;
            if (collision.collider != null && Background(collision.collider)) return;
            // The owner's own body is ignored during the 0.3s grace after launch, as in Update.
            Player carrier = collision.collider != null ? collision.collider.GetComponentInParent<Player>() : null;
            if (carrier != null && carrier == Owner && _since < 0.3f) return;

            if (collision.relativeVelocity.magnitude < 20f) // too slow: it stays an ordinary keg
            {
                // Once removed, later hits are no longer checked by this component.
                Destroy(this);
                return;
            }
            // Move the keg out to the contact surface so the blast doesn't go off inside the wall.
            if (collision.contactCount > 0)
            {
                // The contact normal is flipped if needed so it points from the contact toward the
                // keg's centre.
                ContactPoint2D contact = collision.GetContact(0);
                Vector2 up = contact.normal.sqrMagnitude > 0.01f ? contact.normal.normalized : Vector2.up;
                if (Vector2.Dot(up, (Vector2)transform.position - contact.point) < 0f) up = -up;
                // Example: with lossyScale.x 1.5 the keg sits 0.9 units off the surface.
                transform.position = contact.point + up * (transform.lossyScale.x * 0.6f);
            }
            // Impact speed and collider name go into the log.
            Explode(collision.collider != null ? collision.collider.name : "something", collision.relativeVelocity.magnitude);
        }
    }
}
