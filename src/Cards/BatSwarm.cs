/*
 * The card sets the HP and lifesteal modifiers and adds one BatSwarmMono per player. The component
 * destroys itself once at most one copy is counted. On the owner's machine, a block that is off
 * cooldown broadcasts RPCA_Swarm, which starts the swarm for Duration at the owner's position on
 * every machine. While it is active, the owner steers the swarm towards the cursor or the aim
 * point and sends its position about 15 times a second, and the other machines ease their copy
 * towards it. Every machine draws bats, tendrils and blood drops for enemies in range. Each
 * victim's own machine times the drain ticks and broadcasts RPCA_Drain, which damages the victim
 * and heals the attacker by the same amount.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ModdingUtils.Utils;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>
    /// Bat Swarm: blocking sends a crimson swarm after your cursor for 5s. Every enemy inside it
    /// is drained of max HP, which heals you. An enemy who blocks inside it scatters it off
    /// themselves for a moment.
    /// </summary>
    public class BatSwarm : ChaosCard
    {
        public static CardInfo Card;
        public static readonly Color Blood = new Color(0.8f, 0.05f, 0.12f);

        public const float Cooldown = 10f;
        public const float Duration = 5f;
        public const float Radius = 3f;
        /// <summary>
        /// A fraction of max HP per second. With Tick at 0.1, each tick takes 3% of max HP, so a
        /// 100 HP victim loses 3 per tick and 30 per second.
        /// </summary>
        public const float DrainPerSecond = 3f / 10f;
        public const float Tick = 0.1f;

        // The cursor is chased at 60% of this character's bullet speed, turning round over UTurnTime.
        public const float SwarmSpeed = 0.6f;
        public const float UTurnTime = 0.6f;
        // How fast the swarm's speed can change, in top speeds per second: going from full speed
        // one way to full speed the other takes UTurnTime.
        public const float Agility = 3.3333333f;

        /// <summary>
        /// How far along a controller player's aim the swarm's target sits.
        /// </summary>
        public const float ControllerReach = 12f;
        // Inside this the pursuit tapers, so the swarm dwells on a cursor rather than buzzing it.
        public const float ArriveRange = 4f;
        // A blocking enemy scatters the swarm off themselves for this long.
        public const float ScatterTime = 1f;

        // Halves the refire per extra copy.
        internal static float CooldownFor(Player player)
            => Cooldown * Mathf.Pow(0.5f, Mathf.Max(0, ChaosCard.Count(player, Card) - 1));

        protected override string GetTitle() => "Bat Swarm";

        protected override string GetDescription() =>
            $"Blocking sends a bat swarm after your cursor for {Duration}s. It drains {DrainPerSecond * 100:0}% max HP per second and you drink it.";

        protected override GameObject GetCardArt() => CardArt.Template<Art.BatSwarmArt>("Bat Swarm art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;

        /// <summary>
        /// The HP and Lifesteal texts are literals that mirror SetupCard, so change both together.
        /// </summary>
        protected override CardInfoStat[] CardStats() => [
            Stat("HP", "+50%", positive: true),
            Stat("Lifesteal", "+50%", positive: true),
            Stat("Swarm drain", $"{DrainPerSecond * 100:0}%/s", positive: true),
            Stat("Swarm", $"{Duration:0}s", positive: true),
            Stat("Cooldown", $"{Cooldown:0}s", positive: false),
        ];

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            statModifiers.health = 1.5f;
            // This lifesteal is switched off during each swarm bite in RPCA_Drain, which heals
            // directly instead.
            statModifiers.lifeSteal = 0.5f;
        }

        /// <summary>
        /// Extra copies reuse the one component, and they shorten the refire through CooldownFor.
        /// </summary>
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
            => player.gameObject.GetOrAddComponent<BatSwarmMono>();

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Only destroyed when at most one copy is counted, so losing one of several copies
            // keeps the swarm.
            if (ChaosCard.Count(player, Card) <= 1) Destroy(player.GetComponent<BatSwarmMono>());
        }
    }

    public class BatSwarmMono : MonoBehaviour
    {
        private Player _player;
        /// <summary>
        /// Starts in the past, so Active is false until the first RPCA_Swarm.
        /// </summary>
        private float _activeUntil = -1f;
        /// <summary>
        /// The earliest time the owner may trigger again. It is only checked on the owner's
        /// machine.
        /// </summary>
        private float _readyAt;

        // Where the swarm is, and where it's been told it's going.
        private Vector2 _swarm;
        /// <summary>
        /// Used only on machines that do not own the player, as the last synced position to ease
        /// towards.
        /// </summary>
        private Vector2 _swarmTarget;
        /// <summary>
        /// Steering velocity, integrated only on the owner's machine.
        /// </summary>
        private Vector2 _velocity;
        private float _sinceSync;

        /// <summary>
        /// The per-enemy maps are keyed by Player. The timers are cleared on each new swarm, while
        /// tendrils are removed as enemies leave range.
        /// </summary>
        private readonly Dictionary<Player, LineRenderer> _tendrils = new();
        private readonly Dictionary<Player, float> _sinceTick = new();
        private readonly Dictionary<Player, float> _sinceDrop = new();
        private readonly Dictionary<Player, float> _scatteredUntil = new();

        // A real cloud: a handful of sprites that drift about the centre and flicker, made once on
        // the first active frame.
        private SpriteRenderer[] _bats;
        private SpriteRenderer[] _glows;
        private float _shownAt;
        private AudioSource _sound;

        private bool Active => Time.time < _activeUntil;

        private const float DropEvery = 0.12f;
        private const float DropFlight = 0.35f;
        /// <summary>
        /// The owner sends its position 15 times a second.
        /// </summary>
        private const float SyncEvery = 1f / 15f;
        private const int Bats = 18;
        private const int TendrilPoints = 14;
        private const float BatWidth = 1.4f;
        private const float GlowSize = 1.6f;
        private static readonly Color BatTint = new Color(0.85f, 0.75f, 0.9f);
        /// <summary>
        /// How fast the Perlin noise is sampled over time, which sets how quickly the bats drift.
        /// </summary>
        private const float Wander = 0.875f;
        private static readonly Color Glow = new Color(1f, 0.1f, 0.15f, 0.45f);
        /// <summary>
        /// Static, so every instance shares one material, borrowed once in ShowTendril.
        /// </summary>
        private static Material _lineMaterial;

        private void Start()
        {
            _player = GetComponent<Player>();
            _player.data.block.BlockAction += OnBlock;
        }

        private void OnDestroy()
        {
            if (_player != null) _player.data.block.BlockAction -= OnBlock;
            HideSwarm();
        }

        private void OnBlock(BlockTrigger.BlockTriggerType trigger)
        {
            // Only the owner's machine reacts, so one block sends one RPC. Blocking while dead or
            // on cooldown does nothing.
            if (!_player.data.view.IsMine || Time.time < _readyAt || _player.data.dead) return;
            // The cooldown halves per extra copy: 10s with one copy, 5s with two, 2.5s with three.
            _readyAt = Time.time + BatSwarm.CooldownFor(_player);
            // Sent to every machine, including this one, so all of them start the swarm from the
            // same position.
            NetworkingManager.RPC(typeof(BatSwarmMono), nameof(RPCA_Swarm),
                _player.playerID, (Vector2)transform.position);
        }

        private static BatSwarmMono Of(int playerId)
        {
            // Returns null if no player has that ID or the player has no swarm component.
            Player p = PlayerManager.instance.players.Find(q => q.playerID == playerId);
            return p != null ? p.GetComponent<BatSwarmMono>() : null;
        }

        [UnboundRPC]
        private static void RPCA_Swarm(int playerId, Vector2 from)
        {
            BatSwarmMono mono = Of(playerId);
            if (mono == null) return;
            // A trigger while already active keeps the swarm's position and velocity and only
            // extends its time. A fresh start places it on the owner at rest.
            if (!mono.Active)
            {
                mono._swarm = mono._swarmTarget = from;
                mono._velocity = Vector2.zero;
            }
            mono._activeUntil = Time.time + BatSwarm.Duration;
            // Tick and drop accumulators restart, and any scatter is lifted.
            mono._sinceTick.Clear();
            mono._sinceDrop.Clear();
            mono._scatteredUntil.Clear();
            // A single looping sound per activation, destroyed in HideSwarm.
            if (mono._sound == null) mono._sound = Sounds.PlayLoop(Sounds.VampiricAura, from);
        }

        // Where the owner's swarm is. The owner sends it; everyone else eases their copy towards it.
        [UnboundRPC]
        private static void RPCA_SwarmAt(int playerId, Vector2 at)
        {
            BatSwarmMono mono = Of(playerId);
            // The owner keeps its own simulated position and ignores any echo.
            if (mono != null && !mono._player.data.view.IsMine) mono._swarmTarget = at;
        }

        [UnboundRPC]
        private static void RPCA_Drain(int vampireId, int victimId, float amount, Vector2 pull)
        {
            BatSwarmMono attacker = Of(vampireId);
            Player victim = PlayerManager.instance.players.Find(p => p.playerID == victimId);
            if (attacker == null || victim == null || victim.data.dead) return;
            CharacterStatModifiers stats = attacker._player.data.stats;
            float stolen = stats.lifeSteal;
            // Zeroed around DoDamage, and the finally block restores it even if DoDamage throws.
            stats.lifeSteal = 0f;
            try
            {
                // The attacker's own lifesteal is off for the bite; the heal below stands in for it.
                victim.data.healthHandler.DoDamage(pull * amount, victim.transform.position,
                    BatSwarm.Blood, attacker._player.data.weaponHandler.gun.gameObject, attacker._player,
                    false, true, true);
            }
            finally { stats.lifeSteal = stolen; }
            // Heals by the raw tick amount passed in, not by whatever DoDamage ends up dealing.
            if (!attacker._player.data.dead) attacker._player.data.healthHandler.Heal(amount);
        }

        private void Update()
        {
            // Inactive or dead tears the visuals down. Repeat calls do nothing once everything is
            // gone.
            if (!Active || _player.data.dead) { HideSwarm(); return; }
            MoveSwarm();
            ShowSwarm();

            foreach (Player enemy in PlayerManager.instance.players)
            {
                // Self, teammates, the dead and anyone beyond Radius get no tendril, drain or
                // drops.
                if (enemy == _player || enemy.teamID == _player.teamID || enemy.data.dead
                    || Vector2.Distance(enemy.transform.position, _swarm) > BatSwarm.Radius)
                {
                    HideTendril(enemy);
                    continue;
                }
                // Refreshed on every frame spent blocking, so the scatter lasts ScatterTime after
                // the block ends.
                if (enemy.data.block.IsBlocking()) _scatteredUntil[enemy] = Time.time + BatSwarm.ScatterTime;
                if (_scatteredUntil.TryGetValue(enemy, out float until) && Time.time < until)
                {
                    HideTendril(enemy);
                    continue;
                }
                ShowTendril(enemy);
                // Drain runs only on the victim's machine so each tick is broadcast once. The
                // tendrils and drops appear on every machine.
                if (enemy.data.view.IsMine) Drain(enemy);
                // A new enemy starts from 0.
                _sinceDrop.TryGetValue(enemy, out float dropped);
                dropped += Time.deltaTime;
                if (dropped >= DropEvery)
                {
                    dropped = 0f;
                    // Runs on the mod instance, so a drop in flight finishes even if this
                    // component is destroyed. It ends early if the vampire's transform is gone.
                    LanroRex.Instance.StartCoroutine(BloodDrop(enemy.transform.position, transform));
                }
                _sinceDrop[enemy] = dropped;
            }
        }

        // The owner steers the swarm; everyone else follows its position.
        private void MoveSwarm()
        {
            if (!_player.data.view.IsMine)
            {
                // The owner's swarm position arrives 15 times a second; ease towards it rather
                // than jumping.
                _swarm = Vector2.Lerp(_swarm, _swarmTarget, 1f - Mathf.Exp(-15f * Time.deltaTime));
                return;
            }
            Vector2 target;
            // With no device, the player is taken to be on mouse and keyboard.
            if (_player.data.playerActions == null || _player.data.playerActions.Device == null)
            {
                target = CursorOnPlane();
            }
            else
            {
                // No cursor on a controller, so the swarm goes where the player is aiming.
                Vector2 aim = _player.data.aimDirection.sqrMagnitude > 0.01f
                    ? (Vector2)_player.data.aimDirection.normalized : Vector2.right;
                target = (Vector2)transform.position + aim * BatSwarm.ControllerReach;
            }
            // Top speed follows the player's own bullet speed; acceleration scales with it, so a
            // faster swarm still takes the same time to turn about.
            FlashbangMono.BaseBullet(_player.data.weaponHandler.gun, out float bulletSpeed, out _);
            // The top speed is 60% of the bullet speed reported by BaseBullet.
            float cap = bulletSpeed * BatSwarm.SwarmSpeed;

            Vector2 toTarget = target - _swarm;
            // It slows down as it nears the target rather than buzzing about it, and is never
            // faster than the cap.
            Vector2 desired = toTarget.sqrMagnitude > 0.0001f
                ? toTarget.normalized * cap * Mathf.Clamp01(toTarget.magnitude / BatSwarm.ArriveRange)
                : Vector2.zero;
            // The acceleration limit is cap × 3.33 per second, so reversing from +cap to −cap (a
            // change of 2 caps) takes 0.6s.
            _velocity = Vector2.MoveTowards(_velocity, desired, cap * BatSwarm.Agility * Time.deltaTime);
            _swarm += _velocity * Time.deltaTime;

            // Everyone needs the same swarm position or their tendrils would point in different directions.
            _sinceSync += Time.deltaTime;
            if (_sinceSync >= SyncEvery)
            {
                _sinceSync = 0f;
                // Sent to the other machines only, since the owner already holds the true
                // position.
                NetworkingManager.RPC_Others(typeof(BatSwarmMono), nameof(RPCA_SwarmAt), _player.playerID, _swarm);
            }
        }

        /// <summary>Where the mouse is, in the world, on the default player plane.</summary>
        internal static Vector2 CursorOnPlane()
        {
            Ray ray = MainCam.instance.cam.ScreenPointToRay(Input.mousePosition);
            // A ray parallel to the z = 0 plane never meets it, so the ray's origin is used.
            if (Mathf.Abs(ray.direction.z) < 0.0001f) return ray.origin;
            // Solves origin.z + t·direction.z = 0 for t, which gives the point on the z = 0 plane.
            return ray.origin + ray.direction * (-ray.origin.z / ray.direction.z);
        }

        private void Drain(Player enemy)
        {
            // Runs only on the enemy's own machine, so each tick is sent once.
            _sinceTick.TryGetValue(enemy, out float elapsed);
            elapsed += Time.deltaTime;
            // Several ticks can fire in one long frame. A 0.25s frame sends two ticks and carries
            // 0.05s forward.
            while (elapsed >= BatSwarm.Tick)
            {
                elapsed -= BatSwarm.Tick;
                // Scales off max HP, not current HP.
                float amount = enemy.data.maxHealth * BatSwarm.DrainPerSecond * BatSwarm.Tick;
                // Recomputed each tick so the pull tracks the swarm's current position.
                Vector2 toSwarm = (_swarm - (Vector2)enemy.transform.position).normalized;
                NetworkingManager.RPC(typeof(BatSwarmMono), nameof(RPCA_Drain),
                    _player.playerID, enemy.playerID, amount, toSwarm);
            }
            _sinceTick[enemy] = elapsed;
        }

        private void ShowSwarm()
        {
            // HideSwarm nulls the arrays, so each activation builds a fresh set of sprites and
            // restarts _shownAt.
            if (_bats == null)
            {
                _bats = new SpriteRenderer[Bats];
                _glows = new SpriteRenderer[Bats];
                Sprite bat = CardArt.Sprite("bat"), glow = CardArt.Sprite("orb");
                for (int i = 0; i < Bats; i++)
                {
                    _glows[i] = Sprites.Create("Bat Swarm bat glow", glow, _swarm, 1f, Glow, sortingOrder: 56);
                    _bats[i] = Sprites.Create("Bat Swarm bat", bat, _swarm, 1f, BatTint, sortingOrder: 57);
                }
                _shownAt = Time.time;
            }

            float age = Time.time - _shownAt;
            // An ease-out spread over DropFlight. At 0.175s it is 1 − 0.5² = 0.75 of full width.
            float disperse = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / DropFlight), 2f);
            // Fades out over the last 0.4s of the swarm.
            float fade = Mathf.Clamp01((_activeUntil - Time.time) / 0.4f);
            for (int i = 0; i < Bats; i++)
            {
                SpriteRenderer bat = _bats[i];
                float t = Time.time * Wander;
                Vector2 jitter = new(Mathf.PerlinNoise(t, i * 7.13f) - 0.5f,
                    Mathf.PerlinNoise(i * 3.71f + 50f, t) - 0.5f);
                // The noise offset is scaled by 2.6 and clamped to length 1, so before avoidance
                // each bat stays within Radius of the centre.
                Vector2 at = _swarm + Vector2.ClampMagnitude(jitter * 2.6f, 1f) * BatSwarm.Radius * disperse;
                at = AvoidScatterers(at);
                bat.transform.position = at;
                _glows[i].transform.position = at;
                // Scales any bat sprite to BatWidth world units wide. The 0.01 floor avoids
                // dividing by zero.
                float w = BatWidth / Mathf.Max(0.01f, bat.sprite != null ? bat.sprite.bounds.size.x : 1f);
                // Height swings between 0.35 and 1.0 times the width, phase-shifted per bat, which
                // gives a wing flap.
                float fly = DropFlight + 0.65f * Mathf.Abs(Mathf.Sin(Time.time * 14f + i * 1.7f));
                bat.transform.localScale = new Vector3(w, w * fly, 1f);
                bat.color = new Color(BatTint.r, BatTint.g, BatTint.b, fade);
                float gs = GlowSize / Mathf.Max(0.01f, _glows[i].sprite != null ? _glows[i].sprite.bounds.size.x : 1f);
                _glows[i].transform.localScale = Vector3.one * gs * (0.9f + 0.1f * Mathf.Sin(Time.time * 6f + i));
                _glows[i].color = new Color(Glow.r, Glow.g, Glow.b, Glow.a * fade);
            }
        }

        private Vector2 AvoidScatterers(Vector2 at)
        {
            foreach (KeyValuePair<Player, float> scattered in _scatteredUntil)
            {
                if (scattered.Key == null || Time.time >= scattered.Value) continue;
                Vector2 away = at - (Vector2)scattered.Key.transform.position;
                // Pushes a bat out to a 2.5-unit ring around each scattered enemy, straight up if
                // it sits exactly on them.
                if (away.magnitude < 2.5f) at = (Vector2)scattered.Key.transform.position
                    + (away.sqrMagnitude > 0.0001f ? away.normalized : Vector2.up) * 2.5f;
            }
            return at;
        }

        private void ShowTendril(Player enemy)
        {
            // Also rebuilds the tendril if its line has been destroyed elsewhere.
            if (!_tendrils.TryGetValue(enemy, out LineRenderer line) || line == null)
            {
                if (_lineMaterial == null)
                {
                    GameObject probe = new GameObject("material probe");
                    // Borrows the default sprite material from a throwaway SpriteRenderer.
                    _lineMaterial = probe.AddComponent<SpriteRenderer>().sharedMaterial;
                    Destroy(probe);
                }
                line = new GameObject("Bat Swarm tendril").AddComponent<LineRenderer>();
                line.material = _lineMaterial;
                line.positionCount = TendrilPoints;
                line.startWidth = 0.22f;
                line.endWidth = 0.06f;
                line.sortingOrder = 56;
                _tendrils[enemy] = line;
            }
            Vector2 from = enemy.transform.position, to = _swarm;
            Vector2 across = Vector2.Perpendicular((to - from).normalized);
            for (int i = 0; i < line.positionCount; i++)
            {
                // Runs from 0 at the victim to 1 at the swarm across the 14 points.
                float u = i / (float)(TendrilPoints - 1);
                // Zero at both ends, with a wave running along the line in between.
                float wave = Mathf.Sin(u * Mathf.PI) * 0.45f * Mathf.Sin(u * 9f - Time.time * 12f + enemy.playerID);
                line.SetPosition(i, Vector2.Lerp(from, to, u) + across * wave);
            }
            // The same 0.4s fade as the bats, so tendrils and swarm vanish together.
            float fade = Mathf.Clamp01((_activeUntil - Time.time) / 0.4f);
            float pulse = 0.7f + 0.3f * Mathf.Sin(Time.time * 10f);
            line.startColor = new Color(BatSwarm.Blood.r, BatSwarm.Blood.g, BatSwarm.Blood.b, 0.9f * fade);
            line.endColor = new Color(BatSwarm.Blood.r, BatSwarm.Blood.g, BatSwarm.Blood.b, pulse * fade);
        }

        private void HideTendril(Player enemy)
        {
            if (_tendrils.TryGetValue(enemy, out LineRenderer line))
            {
                if (line != null) Destroy(line.gameObject);
                _tendrils.Remove(enemy);
            }
        }

        private void HideSwarm()
        {
            if (_bats != null)
            {
                for (int i = 0; i < _bats.Length; i++)
                {
                    if (_bats[i] != null) Destroy(_bats[i].gameObject);
                    if (_glows[i] != null) Destroy(_glows[i].gameObject);
                }
                _bats = _glows = null;
            }
            // Iterates over a copy of the keys, because HideTendril removes entries from the
            // dictionary.
            foreach (Player enemy in new List<Player>(_tendrils.Keys)) HideTendril(enemy);
            if (_sound != null)
            {
                Destroy(_sound.gameObject);
                _sound = null;
            }
        }

        // A drop of blood that flies from the victim to the vampire.
        private static IEnumerator BloodDrop(Vector2 from, Transform vampire)
        {
            SpriteRenderer drop = Sprites.Create("Bat Swarm blood", Sprites.Circle, from,
                DropFlight, BatSwarm.Blood, sortingOrder: 56);
            // A random sideways offset per drop, bowing the path by up to 0.8 of it at the
            // midpoint.
            Vector2 side = new Vector2(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f));
            for (float t = 0f; t < DropFlight && vampire != null; t += Time.deltaTime)
            {
                float u = t / DropFlight;
                Vector2 to = vampire.position;
                // u² makes the drop accelerate towards the vampire, whose position is read again
                // each frame so the drop follows a moving target.
                drop.transform.position = Vector2.Lerp(from, to, u * u)
                    + side * Mathf.Sin(u * Mathf.PI) * 0.8f;
                drop.transform.localScale = Vector3.one * Mathf.Lerp(DropFlight, 0.15f, u);
                yield return null;
            }
            // Runs when the flight ends or the vampire is gone.
            Destroy(drop.gameObject);
        }
    }
}
