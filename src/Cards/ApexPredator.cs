/*
 * A card that turns its holder into a timed pacman when they block. The owner's client steers the
 * player towards the aim while damage is blocked. Every client plays the jaw, and each client
 * bites the victims it controls. A death within BiteWindow of a bite is sent by RPC to credit the
 * eater, which raises their max HP through an ApexPredatorBonus component. Shared state sits in
 * static dictionaries keyed by player id: the pacman deadline, eat counts and the latest bite. Two
 * Harmony prefixes skip the player's own velocity update while moving and skip DoDamage while the
 * pacman deadline lasts.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using ModdingUtils.Extensions;

namespace LanroRex.Cards
{
    /// <summary>
    /// Block to become a pacman for 1.2s: fly towards the cursor, immune to damage, and eat any smaller
    /// enemy touched. Every eat adds 10% max HP.
    /// </summary>
    public class ApexPredator : ChaosCard
    {
        public static CardInfo Card;

        public const float Duration = 1.2f;
        /// <summary>
        /// The cooldown is counted from the block itself: the next pacman is allowed Duration +
        /// Cooldown = 11.2 s after the last one starts.
        /// </summary>
        public const float Cooldown = 10f;

        /// <summary>Pacman speed multiplier, jaw diameter, exit speed cap, bite damage and health per eat.</summary>
        public const float SpeedMultiplier = 2.2f;
        public const float Diameter = 2.2f;
        public const float ExitSpeed = 20f;
        public const float BiteDamage = 100f;
        public const float HealthPerEat = 0.10f;

        /// <summary>Knockback on a player who blocks a bite.</summary>
        public const float KnockSpeed = 40f;
        public const float KnockLift = 0.3f;
        public const float KnockFlying = 0.5f;

        /// <summary>
        /// Seconds after a bite within which the victim's death still counts as an eat.
        /// </summary>
        public const float BiteWindow = 0.5f;

        public static readonly Color Yellow = new Color(1f, 0.88f, 0.1f);

        /// <summary>
        /// Player id to the Time.time at which their pacman ends. It is written on every client by
        /// RPCA_Pacman and RPCA_Eat, and read by IsPacman and the damage prefix.
        /// </summary>
        private static readonly Dictionary<int, float> PacmanUntil = new Dictionary<int, float>();
        /// <summary>
        /// Player id to the eats accumulated across rounds; only OnGameStart clears it.
        /// </summary>
        private static readonly Dictionary<int, int> Eaten = new Dictionary<int, int>();
        // Victim id -> (eater id, time).
        private static readonly Dictionary<int, (int eater, float time)> Bites = new Dictionary<int, (int eater, float time)>();

        protected override string GetTitle() => "Apex Predator";

        protected override string GetDescription() => "Block to become a pacman for 1.2s: fly to your cursor and eat anyone smaller you touch. Immune meanwhile.";

        protected override GameObject GetCardArt() => CardArt.Template<Art.ApexPredatorArt>("Apex Predator art");

        protected override CardInfo.Rarity GetRarity() => ModdedRarity("Epic", CardInfo.Rarity.Rare);

        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("HP", "+100%", positive: true),
            Stat("HP per eat", "+10%", positive: true),
            Stat("Size", "+25%", positive: true),
            Stat("Pacman CD", "10s", positive: false)
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            statModifiers.health = 2f;
            statModifiers.sizeMultiplier = 1.25f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            player.gameObject.GetOrAddComponent<ApexPredatorMono>();
            // The max-HP bonus is rebuilt two frames after the add, so eats already recorded for
            // this player apply again.
            LanroRex.Instance.ExecuteAfterFrames(2, () => Apply(player));
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // When the last copy goes, both the movement component and the max-HP bonus are
            // removed.
            if (Count(player, Card) <= 1)
            {
                Object.Destroy(player.GetComponent<ApexPredatorMono>());
                RemoveBonus(player);
            }
        }

        internal static IEnumerator OnGameStart(IGameModeHandler gm)
        {
            // Eats and bites reset per game. PacmanUntil is not cleared because its entries expire
            // by time.
            Eaten.Clear();
            Bites.Clear();
            yield break;
        }

        internal static IEnumerator OnRoundStart(IGameModeHandler gm)
        {
            // Reapply the eat bonus shortly after the round starts.
            LanroRex.Instance.ExecuteAfterSeconds(0.5f, () =>
            {
                // Apply skips players without the card, so looping over everyone is harmless.
                foreach (Player player in PlayerManager.instance.players)
                    Apply(player);
            });
            yield break;
        }

        /// <summary>
        /// Remembers who bit whom, so a death shortly after can be credited to the eater.
        /// </summary>
        internal static void NoteBite(Player victim, Player eater)
        {
            // Only the latest bite per victim is kept; a later eater overwrites an earlier one.
            Bites[victim.playerID] = (eater.playerID, Time.time);
        }

        internal static void OnDeath(Player victim)
        {
            if (!Bites.TryGetValue(victim.playerID, out (int eater, float time) bite)) return;
            // Example: a bite at 10.0 s and a death at 10.4 s is credited, while a death at 10.6 s
            // is ignored and leaves the entry in place.
            if (Time.time - bite.time > BiteWindow) return;

            // The entry is removed before the RPC, so a repeated death report for the same bite
            // credits nothing more.
            Bites.Remove(victim.playerID);
            NetworkingManager.RPC(typeof(ApexPredator), nameof(RPCA_Eat), bite.eater);
        }

        [UnboundRPC]
        private static void RPCA_Eat(int eaterId)
        {
            Player player = PlayerManager.instance.players.Find(p => p.playerID == eaterId);
            int stacks = Count(player, Card);
            if (stacks == 0) return;

            Eaten.TryGetValue(eaterId, out int before);
            // Each eat adds one count per copy held. With two copies, one eat gives max HP x1.2;
            // with one copy, three eats give x1.3.
            Eaten[eaterId] = before + stacks;
            LanroRex.Log.LogInfo($"Apex Predator: player {eaterId} has eaten {Eaten[eaterId]}, max HP x{1f + HealthPerEat * Eaten[eaterId]:0.00}");
            Apply(player);

            // Eating while still a pacman prolongs it.
            if (IsPacman(player))
            {
                // This runs on every client, so each one moves its deadline to now + Duration.
                // Only the owner's client moves the player, so only there is the movement timer
                // extended.
                StartPacman(player);
                ApexPredatorMono mono = player.GetComponent<ApexPredatorMono>();
                if (mono != null && player.data.view.IsMine) mono.Extend();
            }
        }

        private static void RemoveBonus(Player player)
        {
            ApexPredatorBonus bonus = player.GetComponent<ApexPredatorBonus>();
            if (bonus != null) { bonus.Revert(); Object.Destroy(bonus); }
        }

        /// <summary>Replaces the eat bonus with one for the current eaten count.</summary>
        private static void Apply(Player player)
        {
            if (player == null || Count(player, Card) == 0) return;

            // The old bonus is reverted before a new one is added, so the multiplier is rebuilt
            // from the total count and never compounds.
            RemoveBonus(player);

            // With no eats recorded, the player is left with no bonus component at all.
            if (!Eaten.TryGetValue(player.playerID, out int eaten) || eaten == 0) return;

            player.gameObject.AddComponent<ApexPredatorBonus>().characterDataModifier.maxHealth_mult = 1f + HealthPerEat * eaten;
        }

        // --- Pacman state (synced by RPC) ---

        internal static bool IsPacman(Player player)
        {
            // False for null, for players never made a pacman, and once Time.time reaches the
            // stored deadline.
            return player != null && PacmanUntil.TryGetValue(player.playerID, out float until) && Time.time < until;
        }

        internal static void StartPacman(Player player)
        {
            PacmanUntil[player.playerID] = Time.time + Duration;
        }

        internal static float PacmanEnd(Player player)
        {
            return player != null && PacmanUntil.TryGetValue(player.playerID, out float until) ? until : 0f;
        }

        /// <summary>
        /// Steady run speed from the movement settings: <c>0.2 * PlayerMovement.force / extraDrag</c>, or 10 without them.
        /// </summary>
        internal static float BaseRunSpeed(Player player)
        {
            PlayerMovement move = player.GetComponent<PlayerMovement>();
            // Example: force 500 and extraDrag 5 give 0.2 * 500 / 5 = 20 units/s, so the pacman
            // moves at 20 * 2.2 = 44 units/s.
            return move == null || move.extraDrag <= 0f ? 10f : 0.2f * move.force / move.extraDrag;
        }
    }

    /// <summary>Max HP bonus from eating.</summary>
    public class ApexPredatorBonus : Effects.RoundBonus { }

    /// <summary>
    /// Pacman movement on the owner's client: steers towards the cursor and slides along walls.
    /// </summary>
    public class ApexPredatorMono : MonoBehaviour
    {
        private Player _player;
        /// <summary>
        /// Time.fixedTime at which movement started, or -1 while idle; Moving reads this.
        /// </summary>
        private float _start = -1f;
        /// <summary>
        /// Time.time from which a block may start a new pacman.
        /// </summary>
        private float _readyAt;
        private float _speed;
        private Vector2 _velocity;

        /// <summary>
        /// Writes the private velocity field of PlayerVelocity directly, since movement replaces
        /// the game's own velocity handling.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerVelocity, Vector2> Velocity = AccessTools.FieldRefAccess<PlayerVelocity, Vector2>("velocity");

        internal bool Moving => _start >= 0f;

        /// <summary>Eating while pacmanning keeps going and resets the cooldown.</summary>
        internal void Extend()
        {
            if (!Moving) return;
            // Restarts the movement timer so a full Duration runs from the eat, and pushes the
            // cooldown out to match.
            _start = Time.fixedTime;
            _readyAt = Time.time + ApexPredator.Duration + ApexPredator.Cooldown;
        }

        private void Start()
        {
            _player = GetComponent<Player>();
            _player.data.block.BlockAction += OnBlock;
        }

        private void OnDestroy()
        {
            if (_player != null) _player.data.block.BlockAction -= OnBlock;
        }

        private void OnBlock(BlockTrigger.BlockTriggerType trigger)
        {
            // Only the owning client starts a pacman, only for a live player, only on a default
            // block, never while already moving and never before the cooldown ends.
            if (!_player.data.view.IsMine || _player.data.dead || trigger != BlockTrigger.BlockTriggerType.Default || Moving || Time.time < _readyAt) return;

            Vector2 aim = _player.data.aimDirection;
            _speed = ApexPredator.BaseRunSpeed(_player) * ApexPredator.SpeedMultiplier;
            // A near-zero aim falls back to moving right.
            _velocity = (aim.sqrMagnitude > 0.01f ? aim.normalized : Vector2.right) * _speed;
            _start = Time.fixedTime;
            _readyAt = Time.time + ApexPredator.Duration + ApexPredator.Cooldown;
            LanroRex.Log.LogInfo($"Apex Predator: player {_player.playerID} is a pacman ({_speed:0.0} units/s)");
            NetworkingManager.RPC(typeof(ApexPredatorMono), nameof(RPCA_Pacman), _player.playerID);
        }

        private void FixedUpdate()
        {
            if (_start < 0f) return;

            if (_player.data.dead)
            {
                // Death cancels the movement without handing any velocity back.
                _start = -1f;
                return;
            }

            if (Time.fixedTime - _start >= ApexPredator.Duration)
            {
                // Leftover velocity goes to normal physics capped at ExitSpeed. For example, 44
                // units/s leaves at 20 units/s in the same direction.
                Velocity.Invoke(_player.data.playerVel) = Vector2.ClampMagnitude(_velocity, ApexPredator.ExitSpeed);
                _start = -1f;
                return;
            }

            // Steer towards the aim direction; walls are handled in Move.
            Vector2 aim = _player.data.aimDirection;
            if (aim.sqrMagnitude > 0.01f)
                _velocity = Vector2.MoveTowards(_velocity, aim.normalized * _speed, _speed * (10f / 3f) * Time.fixedDeltaTime);

            if (_velocity.sqrMagnitude > 0.0001f)
                Move(_velocity.normalized, _velocity.magnitude * Time.fixedDeltaTime);
            // The game's velocity is zeroed each step, and its FixedUpdate is skipped by the
            // prefix, so only Move displaces the player.
            Velocity.Invoke(_player.data.playerVel) = Vector2.zero;
        }

        /// <summary>Moves the player by the step, sliding along up to three walls in the way.</summary>
        private void Move(Vector2 dir, float step)
        {
            Vector2 position = _player.transform.position;
            // After three walls any remaining step is dropped.
            for (int bounce = 0; bounce < 3 && step > 0.0001f; bounce++)
            {
                if (!WallAhead(position, dir, step, out RaycastHit2D hit)) { position += dir * step; break; }

                // Stops 0.03 short of the wall so the next cast does not start already touching
                // it.
                float stopsAt = Mathf.Max(0f, hit.distance - 0.03f);
                position += dir * stopsAt;
                step -= stopsAt;

                // Head-on into a wall leaves nothing to slide along.
                Vector2 slide = dir - hit.normal * Vector2.Dot(dir, hit.normal);
                if (slide.sqrMagnitude < 0.0001f) break;
                dir = slide.normalized;
            }

            // z is forced to 0, keeping the player in the 2D plane.
            _player.transform.position = new Vector3(position.x, position.y, 0f);
        }

        /// <summary>
        /// The nearest hit along the path on the player's collision mask, skipping the player himself and other players.
        /// </summary>
        private bool WallAhead(Vector2 from, Vector2 dir, float max, out RaycastHit2D nearest)
        {
            nearest = default;
            PlayerCollision coll = _player.GetComponent<PlayerCollision>();
            if (coll == null) return false;

            bool hit = false;
            // Casting a circle at 0.9 of the player's radius lets the pacman brush past edges it
            // only grazes.
            float radius = NinjaMono.RadiusOf(_player) * 0.9f;
            foreach (RaycastHit2D candidate in Physics2D.CircleCastAll(from, radius, dir, max, (int)coll.mask))
            {
                // Hits at distance zero or less (casts that start overlapping) are skipped, as are
                // the player's own hierarchy and any other player, so players never count as
                // walls.
                if (candidate.distance <= 0f || candidate.transform.root == _player.transform.root || candidate.transform.GetComponentInParent<Player>() != null) continue;
                if (!hit || candidate.distance < nearest.distance) { nearest = candidate; hit = true; }
            }
            return hit;
        }

        private static IEnumerator Pacman(Player owner)
        {
            // The deadline can grow while running, since eating extends the pacman.
            float time = ApexPredator.Duration;
            float began = Time.time;
            Renderer reference;
            List<Renderer> hidden = HideBody(owner, out reference);

            SpriteRenderer top = Sprites.Create("Apex Predator jaw", CardArt.Sprite("jaw_top"), owner.transform.position, 1f, ApexPredator.Yellow, 80);
            SpriteRenderer bottom = Sprites.Create("Apex Predator jaw", CardArt.Sprite("jaw_bottom"), owner.transform.position, 1f, ApexPredator.Yellow, 80);
            // The jaws are drawn on the same layer as the highest hidden sprite, 10 orders above
            // it, so they show over the scene the body was in.
            if (reference != null)
            {
                bottom.sortingLayerID = top.sortingLayerID = reference.sortingLayerID;
                bottom.sortingOrder = top.sortingOrder = reference.sortingOrder + 10;
            }

            Vector2 facing = owner.data.aimDirection.sqrMagnitude > 0.01f ? owner.data.aimDirection.normalized : Vector2.right;
            Vector2 last = owner.transform.position;
            // Each victim is bitten at most once per pacman.
            HashSet<int> eaten = new HashSet<int>();

            // A short fade-out follows the end.
            for (float t = 0f; t < time + 0.15f && owner != null; t += Time.deltaTime)
            {
                // A mid-pacman extend (eating more) pushes the deadline out.
                if (t < time) time = Mathf.Max(time, ApexPredator.PacmanEnd(owner) - began);

                Vector2 at = owner.transform.position;
                // Facing follows actual movement once the player moves more than 0.02 units in a
                // frame; otherwise the last facing is kept.
                if ((at - last).sqrMagnitude > 0.0004f) facing = (at - last).normalized;
                last = at;

                // Example: a localScale of 1.25 gives a diameter of 2.75 and a reach of 1.375.
                float diameter = owner.transform.localScale.x * ApexPredator.Diameter;
                if (t < time && !owner.data.dead)
                    Bite(owner, at, diameter / 2f, facing, eaten);
                else if (hidden.Count > 0)
                    ShowBody(hidden);

                // The mouth opens and shuts four times a second; closed while fading.
                float mouth = t < time ? 70f * Mathf.Abs(Mathf.Sin(t * Mathf.PI * 4f)) : 0f;
                // Over the last 0.15 s alpha falls linearly from 1 to 0.
                float alpha = t < time ? 1f : 1f - (t - time) / 0.15f;
                // The jaw is scaled to the bite diameter.
                float size = top.sprite != null ? diameter / top.sprite.bounds.size.x : diameter;
                float angle = Mathf.Atan2(facing.y, facing.x) * Mathf.Rad2Deg;
                // Flipped vertically when facing left so the jaw stays upright.
                float side = facing.x < 0f ? -1f : 1f;
                foreach ((SpriteRenderer half, float offset) in new[] { (top, 1f), (bottom, -1f) })
                {
                    half.transform.position = at;
                    half.transform.rotation = Quaternion.Euler(0f, 0f, angle + side * offset * mouth / 2f);
                    // A negative y scale mirrors each half when facing left.
                    half.transform.localScale = new Vector3(size, size * side, 1f);
                    half.color = new Color(ApexPredator.Yellow.r, ApexPredator.Yellow.g, ApexPredator.Yellow.b, alpha);
                }
                yield return null;
            }

            // Also reached when the owner is destroyed mid-loop, so the hidden renderers and jaw
            // objects are still cleaned up.
            ShowBody(hidden);
            Object.Destroy(top.gameObject);
            Object.Destroy(bottom.gameObject);
        }

        /// <summary>Bites every smaller enemy within reach that is controlled on this client.</summary>
        private static void Bite(Player owner, Vector2 at, float reach, Vector2 facing, HashSet<int> eaten)
        {
            float size = owner.transform.localScale.x;
            foreach (Player victim in PlayerManager.instance.players)
            {
                // Only victims controlled on this client are bitten, so each victim's damage is
                // applied by the one client that owns them.
                if (victim == owner || victim.teamID == owner.teamID || victim.data.dead || !victim.data.view.IsMine) continue;
                // A victim must be smaller than the eater by more than 0.001 in scale; equal sizes
                // cannot eat each other.
                if (eaten.Contains(victim.playerID) || victim.transform.localScale.x >= size - 0.001f) continue;
                // The reach is measured to the victim's edge: jaw radius plus the victim's radius.
                if (Vector2.Distance(victim.transform.position, at) > reach + NinjaMono.RadiusOf(victim)) continue;

                // The victim is marked before the block check, so a blocked bite is not retried on
                // later frames of the same pacman.
                eaten.Add(victim.playerID);

                // A blocked bite knocks the victim away instead.
                if (victim.data.block.IsBlocking()) { Knock(owner, victim, at); continue; }

                LanroRex.Log.LogInfo($"Apex Predator: player {owner.playerID} ate player {victim.playerID}");
                Sounds.Play(Sounds.Punch, at, Random.Range(1.3f, 1.5f), 0.9f);
                // The bite is recorded before the damage, so a death caused by this hit finds it
                // already noted.
                ApexPredator.NoteBite(victim, owner);
                // The damage vector points along the facing with a magnitude of 100 times the
                // victim's max health.
                victim.data.healthHandler.CallTakeDamage(facing * victim.data.maxHealth * ApexPredator.BiteDamage, victim.transform.position, null, owner, true);
            }
        }

        /// <summary>Throws a player who blocked the bite away from the jaw and upwards.</summary>
        private static void Knock(Player owner, Player player, Vector2 at)
        {
            Vector2 away = (Vector2)player.transform.position - at;
            away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector2.up;
            // Adds an upward lift of 0.3 before normalising. For example, straight right (1, 0)
            // becomes about (0.958, 0.287).
            away = (away + Vector2.up * ApexPredator.KnockLift).normalized;

            LanroRex.Log.LogInfo($"Apex Predator: player {player.playerID} blocked player {owner.playerID}'s bite, knocked away");
            Sounds.Play(Sounds.Punch, at, Random.Range(0.8f, 0.95f), 0.9f);
            Smoke.Puff(player.transform.position, 0.6f);

            // Depth is raised only for the duration of the force call, and the finally block
            // lowers it even if the call throws. The impulse is 40 * 100 = 4000.
            KnockbackSourcePatch.Depth++;
            try { player.data.healthHandler.CallTakeForce(away * ApexPredator.KnockSpeed * 100f, ForceMode2D.Impulse, false, true, ApexPredator.KnockFlying); }
            finally { KnockbackSourcePatch.Depth--; }
        }

        /// <summary>Hides the player's renderers and his gun's, if it sits elsewhere. Returns those hidden.</summary>
        private static List<Renderer> HideBody(Player player, out Renderer reference)
        {
            reference = null;
            List<Transform> roots = new List<Transform> { player.transform };
            Gun gun = player.data.weaponHandler != null ? player.data.weaponHandler.gun : null;
            // The gun is hidden separately only when it sits outside the player's hierarchy.
            if (gun != null && gun.transform.root != player.transform) roots.Add(gun.transform.root);

            List<Renderer> hidden = new List<Renderer>();
            foreach (Transform root in roots)
            {
                foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers already disabled are left alone so they are not turned on later,
                    // and UI under a Canvas stays visible.
                    if (!renderer.enabled || renderer.GetComponentInParent<Canvas>() != null) continue;

                    // The highest-ordered sprite becomes the reference the jaws are sorted
                    // against.
                    if (renderer is SpriteRenderer && (reference == null || renderer.sortingOrder > reference.sortingOrder)) reference = renderer;
                    renderer.enabled = false;
                    hidden.Add(renderer);
                }
            }
            return hidden;
        }

        private static void ShowBody(List<Renderer> hidden)
        {
            foreach (Renderer renderer in hidden)
                if (renderer != null) renderer.enabled = true;
            // Clearing the list makes any later call a no-op.
            hidden.Clear();
        }

        /// <summary>Runs on every client: marks the player as a pacman and plays the jaw.</summary>
        [UnboundRPC]
        private static void RPCA_Pacman(int playerId)
        {
            Player player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            if (player == null) return;

            ApexPredator.StartPacman(player);
            Sounds.Play(Sounds.Pacman, player.transform.position, 1f, 1f);
            LanroRex.Instance.StartCoroutine(Pacman(player));
        }
    }

    /// <summary>While moving as a pacman, the player's own velocity update is skipped.</summary>
    [HarmonyPatch(typeof(PlayerVelocity), "FixedUpdate")]
    internal static class ApexPredatorNoGravityPatch
    {
        private static bool Prefix(PlayerVelocity __instance)
        {
            ApexPredatorMono mono = __instance.GetComponent<ApexPredatorMono>();
            // Returning false skips PlayerVelocity.FixedUpdate, which is what lets
            // ApexPredatorMono drive the position alone.
            return mono == null || !mono.Moving;
        }
    }

    /// <summary>A pacman takes no damage.</summary>
    [HarmonyPatch(typeof(HealthHandler), "DoDamage")]
    internal static class ApexPredatorDamagePatch
    {
        private static bool Prefix(CharacterData ___data)
        {
            // Damage is let through when no CharacterData is present; otherwise DoDamage is
            // skipped while the pacman deadline lasts on this client.
            return ___data == null || !ApexPredator.IsPacman(___data.player);
        }
    }
}
