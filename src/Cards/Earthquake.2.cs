/*
 * Arms a landing quake when the player blocks, and resolves it on every client. The card adds one
 * shared EarthquakeMono and destroys it when the last copy goes. The mono hooks the block event to
 * open the window and raise gravity. Its Update follows the owner's peak height and spots the
 * first ground contact after being airborne. That contact sends one RPC carrying centre, damage,
 * radius and DPS. Each client then damages and pushes objects and players it owns, plays the ring
 * and sound, and shakes the screen. _gravityAdded records the exact gravity added, so Disarm takes
 * back the same amount.
 */
using System.Collections;
using UnboundLib;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Cards
{
    /// <summary>
    /// Blocking opens a 4-second window with doubled gravity. Landing during it sets off a quake
    /// centred on the player, sized by how far they fell: nearby players take a multiple of the
    /// quaker's DPS and are knocked up, and objects in range are damaged and shoved. Only the
    /// owner's client watches for the landing; every client then resolves the players and objects
    /// it owns.
    /// </summary>
    public class Earthquake : ChaosCard
    {
        public static CardInfo Card;

        public const float Window = 4f;
        public const float GravityMultiplier = 2f;
        public const float DpsMultiplier = 3f;
        public const float MinRadius = 4f;
        public const float MaxRadius = 14f;
        /// <summary>
        /// Each unit of fall adds 0.4 to the 4 minimum: a 15-unit fall gives 4 + 6 = 10, and falls
        /// of 25 or more reach the 14 cap.
        /// </summary>
        public const float RadiusPerFallUnit = 0.4f;
        /// <summary>
        /// Multiplied by falloff and by 100 before being applied as an impulse, so a victim at the
        /// centre gets 4000.
        /// </summary>
        public const float KnockUpSpeed = 40f;
        /// <summary>
        /// Object push scales with the quaker's DPS against 70: 70 DPS pushes with 2500, 140 DPS
        /// with 5000, and the 12000 cap is reached from 336 DPS.
        /// </summary>
        public const float ObjectForce = 2500f;
        public const float MaxObjectForce = 12000f;

        protected override string GetTitle()
        {
            return "Earthquake";
        }

        protected override string GetDescription()
        {
            return "Block: +100% gravity, and landing makes a quake. Bigger fall, bigger quake.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<Art.EarthquakeArt>("Earthquake art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Uncommon;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.NatureBrown;
        }

        protected override CardInfoStat[] CardStats()
        {
            return new[] { Stat("Damage", "+30%", true), Stat("Quake", $"{DpsMultiplier * 100f:0}% DPS", true), Stat("Window", $"{Window:0}s", true) };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.damage = 1.3f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health,
            Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Every copy shares one component; extra copies only multiply the damage through Count
            // when the quake fires.
            player.gameObject.GetOrAddComponent<EarthquakeMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health,
            Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // The single component serves all copies, so it is destroyed only when Count reports
            // at most one.
            if (ChaosCard.Count(player, Card) <= 1)
            {
                UnityEngine.Object.Destroy(player.GetComponent<EarthquakeMono>());
            }
        }
    }

    public class EarthquakeMono : MonoBehaviour
    {
        private Player _player;
        /// <summary>
        /// Armed compares Time.time against this, so the window ends on its own; -1 means not
        /// armed.
        /// </summary>
        private float _armedUntil = -1f;
        /// <summary>
        /// Zero means no gravity has been added; any other value is exactly what Disarm subtracts.
        /// </summary>
        private float _gravityAdded;
        private float _highestY;
        /// <summary>
        /// Starts true, so being airborne on the first frame is never taken for a landing.
        /// </summary>
        private bool _wasGrounded = true;

        private bool Armed => Time.time < _armedUntil;

        private void Start()
        {
            _player = GetComponent<Player>();
            // OnDestroy unsubscribes this same handler.
            _player.data.block.BlockAction += OnBlock;
        }

        private void OnDestroy()
        {
            if (_player != null)
            {
                _player.data.block.BlockAction -= OnBlock;
            }

            Disarm();
        }

        private void OnBlock(BlockTrigger.BlockTriggerType trigger)
        {
            // Only the owner's client arms the window, so gravity is raised on that copy alone.
            if (!_player.data.view.IsMine)
            {
                return;
            }

            // Blocking again restarts the 4-second window and measures the fall from the current
            // height.
            _armedUntil = Time.time + Earthquake.Window;
            _highestY = _player.transform.position.y;
            // The guard stops repeated blocks from stacking gravity: a force of 20 gains 20 once
            // and becomes 40, and later blocks leave it there.
            if (_gravityAdded == 0f)
            {
                var gravity = _player.data.GetComponent<Gravity>();
                _gravityAdded = gravity.gravityForce * (Earthquake.GravityMultiplier - 1f);
                gravity.gravityForce += _gravityAdded;
            }
        }

        private void Disarm()
        {
            _armedUntil = -1f;
            if (_gravityAdded != 0f && _player != null)
            {
                _player.data.GetComponent<Gravity>().gravityForce -= _gravityAdded;
            }

            _gravityAdded = 0f;
        }

        private void Update()
        {
            if (_player == null || !_player.data.view.IsMine)
            {
                return;
            }

            bool grounded = _player.data.isGrounded;
            // Outside the window, leftover gravity is removed and _wasGrounded still tracks the
            // ground, so a block made mid-air sees the next landing correctly.
            if (!Armed)
            {
                if (_gravityAdded != 0f)
                {
                    Disarm();
                }

                _wasGrounded = grounded;
                return;
            }

            // Dying inside the window disarms without a quake.
            if (_player.data.dead)
            {
                Disarm();
                return;
            }

            float y = _player.transform.position.y;
            if (!grounded)
            {
                _highestY = Mathf.Max(_highestY, y);
            }
            else if (!_wasGrounded)
            {
                // First contact after being airborne: the fall is the drop from the highest point.
                float fall = Mathf.Max(0f, _highestY - y);
                // Example: a 30-unit fall gives 4 + 12 = 16, which is clamped to 14.
                float radius = Mathf.Clamp(Earthquake.MinRadius + fall * Earthquake.RadiusPerFallUnit, Earthquake.MinRadius, Earthquake.MaxRadius);
                float dps = PlayerDps.Estimate(_player);
                // E.g. 100 DPS with two copies deals 100 × 3 × 2 = 600 at the centre.
                float damage = dps * Earthquake.DpsMultiplier * ChaosCard.Count(_player, Earthquake.Card);
                var center = (Vector2)_player.transform.position;
                LanroRex.Log.LogInfo($"Earthquake by player {_player.playerID}: fall {fall:F1}, radius {radius:F1}, damage {damage:F0}, DPS {dps:F0}");
                UnboundLib.NetworkingManager.RPC(typeof(EarthquakeMono), nameof(RPCA_Quake), _player.playerID, center, damage, radius, dps);
                // One quake per block; a later landing needs a new block.
                Disarm();
            }

            // While standing, the peak follows the current height, so the next fall is measured
            // from where the jump started.
            if (grounded)
            {
                _highestY = y;
            }

            _wasGrounded = grounded;
        }

        // Runs on every client; each client damages and knocks up the players it owns.
        [UnboundLib.Networking.UnboundRPC]
        private static void RPCA_Quake(int playerId, Vector2 center, float damage, float radius, float dps)
        {
            // Objects first, then players.
            ShakeObjects(PlayerManager.instance.players.Find(p => p.playerID == playerId), center, damage, radius, dps);
            // The quaker is looked up again here so the victim loop can skip them and credit them
            // with the damage.
            var source = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            LanroRex.Instance.StartCoroutine(Shockwave(center, radius));
            // sizeT is 0 at the smallest radius and 1 at the largest, so pitch drops from 1.1 to
            // 0.9 as quakes grow.
            var sizeT = Mathf.InverseLerp(Earthquake.MinRadius, Earthquake.MaxRadius, radius);
            Sounds.Play(Sounds.Earthquake, center, Mathf.Lerp(1.1f, 0.9f, sizeT), 1f);
            foreach (var victim in PlayerManager.instance.players)
            {
                // Skipping players this client doesn't own means each victim is damaged once, by
                // its owner's client.
                if (victim == source || victim.data.dead || !victim.data.view.IsMine)
                {
                    continue;
                }

                var distance = Vector2.Distance(victim.transform.position, center);
                if (distance > radius)
                {
                    continue;
                }

                // Full strength at the centre, half at the rim: 5 units out in a radius of 10
                // gives 0.75.
                float falloff = Mathf.Lerp(1f, 0.5f, distance / radius);
                victim.data.healthHandler.CallTakeDamage(Vector2.up * damage * falloff, center, null, source);
                victim.data.healthHandler.CallTakeForce(Vector2.up * Earthquake.KnockUpSpeed * falloff * 100f, ForceMode2D.Impulse, false, true, 0f);
            }
        }

        // Damages breakable objects in range and shoves physics objects up and away from the
        // epicentre; each object is only touched by the client that owns it.
        private static void ShakeObjects(Player owner, Vector2 center, float damage, float radius, float dps)
        {
            // E.g. 35 DPS gives 1250; at 336 DPS and above the 12000 cap applies.
            var push = Mathf.Min(Earthquake.ObjectForce * dps / 70f, Earthquake.MaxObjectForce);

            // One pass, so a composite object with several colliders gets exactly one push and
            // one hit.
            var pushed = new System.Collections.Generic.HashSet<NetworkPhysicsObject>();
            var killed = new System.Collections.Generic.HashSet<DamagableEvent>();
            foreach (var hit in Physics2D.OverlapCircleAll(center, radius))
            {
                // Colliders belonging to players are skipped here, because RPCA_Quake handles
                // players.
                if (hit == null || hit.GetComponentInParent<Player>() != null)
                {
                    continue;
                }

                // Effects fall off from the epicentre to the rim.
                var awayFromCenter = ((Vector2)hit.transform.position - center).normalized;
                var pushDirection = (awayFromCenter + Vector2.up).normalized;
                // Measured to the nearest point of the collider's bounds, so a large object
                // overlapping the centre gets full strength: 1 at the centre, 0 at the rim.
                var proximity = Mathf.Clamp01(1f - Vector2.Distance(center, hit.bounds.ClosestPoint(center)) / radius);

                // Breakable objects take damage once, credited to the quaker.
                var crate = hit.GetComponentInParent<DamagableEvent>();
                // Crates are damaged only on the quaker's own client, and killed.Add stops a
                // second collider of the same crate from hitting it again. Damage ranges from half
                // at the rim to full at the centre.
                if (crate != null && !crate.dead && owner != null && owner.data.view.IsMine && killed.Add(crate))
                {
                    crate.TakeDamage(pushDirection * damage * Mathf.Lerp(0.5f, 1f, proximity), center, null, owner);
                }

                // Physics objects are pushed once each, by their owner.
                var physicsObject = hit.GetComponentInParent<NetworkPhysicsObject>();
                // pushed.Add returns false for an object that was already pushed, so an object
                // with several colliders moves once.
                if (physicsObject != null && physicsObject.photonView != null && physicsObject.photonView.IsMine && pushed.Add(physicsObject))
                {
                    var ballPush = pushDirection * push * proximity;
                    physicsObject.BulletPush(ballPush, Vector2.zero, null);
                }
            }
        }

        // An expanding ring, then a screen shake scaled by the quake's size.
        private static IEnumerator Shockwave(Vector2 center, float radius)
        {
            // Create's 0.1 diameter is replaced on the first frame; the sprite is one unit across,
            // so localScale equals the ring's diameter.
            var ring = Sprites.Create("Earthquake shockwave", Sprites.Ring, center, 0.1f, new Color(0.65f, 0.45f, 0.2f, 0.9f));
            for (float t = 0f; t < 0.35f; t += Time.deltaTime)
            {
                var progress = t / 0.35f;
                // The square-root ease grows the ring fast at first and then slows, reaching the
                // quake's full diameter after 0.35 s.
                ring.transform.localScale = Vector3.one * Mathf.Lerp(1f, radius * 2f, Mathf.Sqrt(progress));
                ring.color = new Color(0.65f, 0.45f, 0.2f, 0.9f * (1f - progress));
                yield return null;
            }

            UnityEngine.Object.Destroy(ring.gameObject);

            try
            {
                // Shake strength rises with size, from about 6.3 at the 4 minimum radius to 12 at
                // the 14 maximum.
                GamefeelManager.GameFeel(Vector2.up * Mathf.Lerp(4f, 12f, radius / Earthquake.MaxRadius));
            }
            catch
            {
            }
        }
    }
}
