/*
 * A card whose block drops a springy pad at the blocking player's feet, which launches anyone
 * falling onto it several jump heights up. TrampolineMono listens for the block on the player's
 * own client, keeps a per-player cooldown and broadcasts a drop RPC carrying the player id, a
 * running drop number and the position. Every client then builds a TrampolinePad under the key
 * "playerId:dropId", first removing that owner's earlier pad, so each owner has at most one pad.
 * Each pad falls under its own gravity until a downward ray finds floor. It bounces the players
 * controlled on that client and broadcasts a squash-and-sound RPC by key. The static registry of
 * pads is emptied at every point start.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using LanroRex;
using LanroRex.Art;
using LanroRex.Effects;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    public class Trampoline : ChaosCard
    {
        /// <summary>
        /// Read by Count to tell how many copies of this card a player holds.
        /// </summary>
        public static CardInfo Card;

        /// <summary>
        /// Pad width in world units: the sprite is scaled to this width and the landing test uses
        /// half of it.
        /// </summary>
        public const float Width = 3.2f;
        public const float Cooldown = 1.0f;
        /// <summary>
        /// The bounce reaches this many times the player's own jump height.
        /// </summary>
        public const float HeightMultiplier = 3.2f;
        /// <summary>
        /// Gravity and MaxFall are the pad's own fall acceleration and its top speed while it drops
        /// to the floor.
        /// </summary>
        public const float Gravity = 40f;
        public const float MaxFall = 40f;

        protected override string GetTitle() => "Trampoline";

        protected override string GetDescription() =>
            "Blocking drops a trampoline at your feet. Anyone landing on it bounces sky high. " +
            "A new one replaces the old.";

        protected override GameObject GetCardArt() => CardArt.Template<TrampolineArt>("Trampoline art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DefensiveBlue;

        protected override CardInfoStat[] CardStats() => new[]
        {
            ChaosCard.Stat("on block", "Trampoline"),
            ChaosCard.Stat("Jump", "+1"),
            ChaosCard.Stat("HP", "+25%"),
            ChaosCard.Stat("Move speed", "+25%"),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            statModifiers.numberOfJumps = 1;
            statModifiers.health = 1.25f;
            statModifiers.movementSpeed = 1.25f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health,
            Gravity gravity, Block block, CharacterStatModifiers characterStats)
            => player.gameObject.GetOrAddComponent<TrampolineMono>();

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // The listener is destroyed only when Count reports at most one copy, so it stays
            // while other copies remain.
            if (Count(player, Card) <= 1) Object.Destroy(player.GetComponent<TrampolineMono>());
        }

        /// <summary>
        /// Clears every pad at the start of a point so none carry over.
        /// </summary>
        internal static IEnumerator OnPointStart(UnboundLib.GameModes.IGameModeHandler gm)
        {
            TrampolinePad.ClearAll();
            yield break;
        }
    }

    public class TrampolineMono : MonoBehaviour
    {
        private Player _player;
        /// <summary>
        /// Time.time from which the next drop is allowed.
        /// </summary>
        private float _readyAt;
        /// <summary>
        /// Running drop number; together with the player id it gives each drop a key that is the
        /// same on every client.
        /// </summary>
        private int _drops;

        private void Start()
        {
            _player = GetComponent<Player>();
            _player.data.block.BlockAction += OnBlock;
        }

        private void OnDestroy() 
        { if (_player != null) _player.data.block.BlockAction -= OnBlock; }

        private void OnBlock(BlockTrigger.BlockTriggerType trigger)
        {
            // Only the owning client decides on a drop, so one RPC goes out per block; dead
            // players and blocks inside the cooldown are ignored.
            if (!_player.data.view.IsMine || _player.data.dead || Time.time < _readyAt) return;
            _readyAt = Time.time + Trampoline.Cooldown;

            // The player's centre moved down by the body radius, i.e. the feet: centre (2, 5) with
            // radius 0.5 gives (2, 4.5).
            Vector2 at = (Vector2)_player.transform.position +
                         Vector2.down * Thrown.BodyRadius(_player);
            // The post-increment sends the current number and then advances it, giving keys such
            // as "3:0", then "3:1".
            NetworkingManager.RPC(typeof(TrampolineMono), nameof(RPCA_Drop),
                _player.playerID, _drops++, at);
        }

        [UnboundRPC]
        private static void RPCA_Drop(int playerId, int dropId, Vector2 at)
        {
            // Each client looks the player up by id, and a drop for a player it cannot find is
            // ignored.
            Player player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            if (player != null) TrampolinePad.Create(player, playerId + ":" + dropId, at);
        }
    }

    /// <summary>A spring that smears out of the ground.</summary>
    public class TrampolinePad : MonoBehaviour
    {
        /// <summary>
        /// Reads and writes PlayerVelocity's "velocity" field by reference, so a bounce can
        /// overwrite it.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerVelocity, Vector2> Velocity =
            AccessTools.FieldRefAccess<PlayerVelocity, Vector2>("velocity");

        /// <summary>
        /// Every live pad on this client by drop key; RPCA_Boing finds its pad here.
        /// </summary>
        private static readonly Dictionary<string, TrampolinePad> All = new();

        private Player _owner;
        private string _key;
        private SpriteRenderer _picture;
        private float _age;
        /// <summary>
        /// Set to 1 by a bounce and decaying to 0 at 4 per second, i.e. over 0.25 s.
        /// </summary>
        private float _squash;
        /// <summary>
        /// Downward speed, positive when falling.
        /// </summary>
        private float _fallSpeed;
        /// <summary>
        /// Kept when no sprite is found.
        /// </summary>
        private float _height = 1.1f;
        private int _mask;
        private Vector3 _baseScale;
        /// <summary>
        /// Last bounce time per player id, used to ignore repeat triggers within 0.3 s.
        /// </summary>
        private readonly Dictionary<int, float> _lastBounce = new();

        internal static void Create(Player owner, string key, Vector2 at)
        {
            // Iterates a copy because Remove edits All.
            foreach (TrampolinePad old in new List<TrampolinePad>(All.Values))
                if (old != null && old._owner == owner) old.Remove();

            var go = new GameObject("Trampoline");
            go.transform.position = at;
            var pad = go.AddComponent<TrampolinePad>();
            pad._owner = owner;
            pad._key = key;
            pad._mask = Thrown.WallMask(owner);

            var sprite = CardArt.Sprite("trampoline");
            // The sprite is scaled to Width: a sprite 1.6 wide gives scale 2, and a sprite 0.8
            // tall then gives height 1.6.
            float scale = sprite != null ? Trampoline.Width / sprite.bounds.size.x : 1f;
            if (sprite != null) pad._height = sprite.bounds.size.y * scale;
            // Centred half its height above the drop point so its bottom sits on it.
            pad._picture = Sprites.Create("Trampoline picture", sprite,
                at + Vector2.up * pad._height / 2f, scale, Color.white, 40);
            pad._picture.transform.SetParent(go.transform, true);
            // Squash and grow multiply this recorded scale.
            pad._baseScale = pad._picture.transform.localScale;
            All[key] = pad;

            Sounds.Play(Sounds.Punch, at, 0.6f, 0.5f);
        }

        internal static void ClearAll()
        {
            // A copy again; the null check skips pads Unity has already destroyed, and Clear drops
            // their leftover keys.
            foreach (TrampolinePad pad in new List<TrampolinePad>(All.Values))
                if (pad != null) pad.Remove();
            All.Clear();
        }

        private void Remove()
        {
            // The key goes first, so a later RPCA_Boing for this pad finds nothing.
            All.Remove(_key);
            Destroy(gameObject);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            if (_owner == null) { Remove(); return; }

            Fall();

            _squash = Mathf.MoveTowards(_squash, 0f, Time.deltaTime * 4f);
            // Grows from 0 to full height over the first 0.15 s; a full squash on a grown pad
            // gives 110% width and 65% height.
            float grow = Mathf.Clamp01(_age / 0.15f);
            _picture.transform.localScale = new Vector3(
                _baseScale.x * (1f + 0.1f * _squash), _baseScale.y * grow * (1f - 0.35f * _squash), 1f);
            // The sprite is feet anchored.
            _picture.transform.position = transform.position +
                Vector3.up * (_height * grow * (1f - 0.35f * _squash)) / 2f;

            // The landing top uses the full, unsquashed height.
            float top = transform.position.y + _height;
            foreach (Player player in PlayerManager.instance.players)
            {
                // Each player is tested only on the client that controls it, so each bounce is
                // applied once.
                if (player == null || player.data.dead || !player.data.view.IsMine) continue;

                Vector2 at = player.transform.position;
                float body = Thrown.BodyRadius(player);
                float feet = at.y - body;
                Vector2 vel = Velocity(player.data.playerVel);
                // Horizontally within half the width plus 30% of the body radius: width 3.2 and
                // radius 0.5 give 1.75.
                bool over = Mathf.Abs(at.x - transform.position.x) <= Trampoline.Width / 2 + body * 0.3f;
                // Feet from one body radius below the pad base up to 0.3 above its top.
                bool landing = feet <= top + 0.3f && feet >= transform.position.y - body;
                // Only players moving down faster than 2 count, so standing or rising players are
                // not launched.
                bool falling = vel.y < -2f;

                if (over && landing && falling)
                {
                    if (_lastBounce.TryGetValue(player.playerID, out float last) && Time.time - last <= 0.3f) continue;
                    _lastBounce[player.playerID] = Time.time;

                    // Bounce several jump heights up without spending a jump.
                    float speed = JumpPhysics.SpeedFor(player, Trampoline.HeightMultiplier * JumpPhysics.JumpHeight(player));
                    Velocity(player.data.playerVel) = new Vector2(vel.x, Mathf.Max(speed, 10f));
                    // Resets the grounded and jump timers and refills the jump count, so the
                    // bounce spends no jump.
                    player.data.sinceGrounded = 0f;
                    player.data.sinceJump = 0f;
                    player.data.currentJumps = player.data.jumps;

                    // Sent by key so every client plays the squash and sound.
                    NetworkingManager.RPC(typeof(TrampolinePad), nameof(RPCA_Boing), _key);
                }
            }
        }

        private void Fall()
        {
            Vector2 at = transform.position;
            // Probes at least 0.05 ahead, or this frame's fall distance, plus a 0.05 margin.
            float step = Mathf.Max(0.05f, Mathf.Abs(_fallSpeed) * Time.deltaTime);
            if (Floor(at, step + 0.05f, out Vector2 point))
            {
                // Snaps to the floor only when it was moving, so a resting pad is not moved each
                // frame.
                if (_fallSpeed > 0f) transform.position = point;
                _fallSpeed = 0f;
                return;
            }
            // Speed grows by 40 per second squared up to 40: after 0.5 s of falling it is 20.
            _fallSpeed = Mathf.Min(Trampoline.MaxFall, _fallSpeed + Trampoline.Gravity * Time.deltaTime);
            transform.position = at + Vector2.down * _fallSpeed * Time.deltaTime;
        }

        private bool Floor(Vector2 at, float distance, out Vector2 point)
        {
            point = at;
            float best = float.MaxValue;
            // The ray starts 0.1 higher and is 0.1 longer to make up for it.
            foreach (RaycastHit2D hit in Physics2D.RaycastAll(at + Vector2.up * 0.1f, Vector2.down, distance + 0.1f, _mask))
            {
                // Skips zero-distance hits, hits no nearer than the best so far, surfaces steeper
                // than 60 degrees (normal.y below 0.5) and triggers.
                if (!hit || hit.distance <= 0f || hit.distance >= best || hit.normal.y < 0.5f || hit.collider.isTrigger) continue;
                // A player's collider is never taken as floor.
                if (hit.transform.root.GetComponent<Player>() != null) continue;
                best = hit.distance;
                point = hit.point;
            }
            // True when any hit was kept; point is then the nearest floor.
            return best < float.MaxValue;
        }

        [UnboundRPC]
        private static void RPCA_Boing(string key)
        {
            // An unknown key or a destroyed pad is ignored.
            if (All.TryGetValue(key, out TrampolinePad pad) && pad != null)
            {
                pad._squash = 1f;
                Sounds.Play(Sounds.Bubble, pad.transform.position, 0.6f, 0.8f);
            }
        }
    }
}
