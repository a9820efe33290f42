/*
 * Card whose bubbles orbit the player and catch bullets. The card adds a BubbleShieldMono to the
 * player, which keeps PerCopy bubbles per copy circling the player. Each frame it tests enemy
 * bullets owned by this machine against the bubbles. A caught bullet is destroyed over the
 * network, and an RPC marks the bubble popped on every machine, heals the owner and plays the pop
 * effect. OnPointStart clears the popped flags on every shield, so the full set returns each
 * point.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnboundLib.Networking;

namespace LanroRex.Cards
{
    // A shield made of bullets: each stack circles two bubbles, and one bubble survives one
    // bullet. Popping one heals the player. They refill at the start of every round.
    public class BubbleShield : ChaosCard
    {
        /// <summary>
        /// The registered card, passed to ChaosCard.Count to learn how many copies a player holds.
        /// </summary>
        public static CardInfo Card;
        public static readonly Color Tint = new Color(0.6f, 0.9f, 1f);

        /// <summary>
        /// Seconds per full orbit. The orbit angle comes from PhotonNetwork.Time modulo this value,
        /// so every machine draws the bubbles at the same angle.
        /// </summary>
        public const float TurnTime = 1f;
        /// <summary>
        /// Bubble radius in world units. It sets the sprite scale in Resize and the outer part of
        /// the orbit radius.
        /// </summary>
        public const float BubbleRadius = 0.45f;
        // Clearance between the player's collider and the bubbles.
        public const float Gap = 0.5f;
        /// <summary>
        /// Fraction of max health restored per pop, applied in RPCA_Pop.
        /// </summary>
        public const float PopHeal = 0.2f;
        /// <summary>
        /// Bubbles per copy held, so three copies give six.
        /// </summary>
        public const int PerCopy = 2;

        protected override string GetTitle() => "Bubble Shield";
        protected override string GetDescription() => "Bubbles circle you, each stops one bullet. Popping one heals you.";
        protected override GameObject GetCardArt() => CardArt.Template<Art.BubbleShieldArt>("Bubble Shield art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.ColdBlue;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("HP", "+25%"),
            Stat("Bubbles", $"+{PerCopy}"),
            Stat("Pop heal", "20% HP"),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
            CharacterStatModifiers statModifiers)
        {
            // A multiplier, shown on the card as +25% HP.
            statModifiers.health = 1.25f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // GetOrAdd lets later copies reuse one component. Its bubble count follows the copy
            // count through Resize rather than being set here.
            player.gameObject.GetOrAddComponent<BubbleShieldMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // The shield is destroyed only when Count reports one copy or fewer. Otherwise it
            // stays, and Resize trims the extra bubbles on its next Update.
            if (ChaosCard.Count(player, Card) <= 1)
            {
                var mono = player.GetComponent<BubbleShieldMono>();
                if (mono != null) Object.Destroy(mono);
            }
        }

        /// <summary>
        /// Refills every shield in the scene and finishes in the same frame. Only the popped flags
        /// reset; the bubble count is left alone.
        /// </summary>
        internal static IEnumerator OnPointStart(IGameModeHandler gm)
        {
            foreach (var mono in Object.FindObjectsOfType<BubbleShieldMono>()) mono.Refill();
            yield break;
        }
    }

    // Each frame, enemy bullets owned by this machine are swept along their last step;
    // one passing close to an unpopped bubble pops it and is destroyed.
    public class BubbleShieldMono : MonoBehaviour
    {
        // Placed around this one, never parented: a child would inherit the player's
        // squash and rotation.
        [HideWhenVanished] private readonly List<SpriteRenderer> _bubbles = new List<SpriteRenderer>();
        /// <summary>
        /// Parallel to _bubbles, so index i says whether bubble i is popped. Resize adds to and
        /// removes from both lists together to keep the indices aligned, which RPCA_Pop relies on.
        /// </summary>
        private readonly List<bool> _popped = new List<bool>();
        private Player _player;

        // Shared by every shield, fetched once per frame.
        private static ProjectileHit[] _bullets = new ProjectileHit[0];
        /// <summary>
        /// Frame in which _bullets was last filled. The first shield to run in a frame refreshes
        /// the scene-wide search, and the others reuse it.
        /// </summary>
        private static int _bulletsFrame = -1;

        private void Start()
        {
            _player = GetComponent<Player>();
        }

        /// <summary>
        /// The bubbles are separate scene objects, so they must be destroyed here or they would
        /// outlive the player.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var b in _bubbles)
                if (b != null) Object.Destroy(b.gameObject);
        }

        internal void Refill()
        {
            for (int i = 0; i < _popped.Count; i++) _popped[i] = false;
        }

        private void Resize()
        {
            // Gives at least PerCopy bubbles even when Count returns zero; two copies give four.
            int count = Mathf.Max(1, ChaosCard.Count(_player, BubbleShield.Card)) * BubbleShield.PerCopy;
            while (_bubbles.Count < count)
            {
                var b = Sprites.Create("Bubble Shield bubble", CardArt.Sprite("bubble"), transform.position,
                    1f, BubbleShield.Tint, order: 58);
                var size = b.sprite != null ? b.sprite.bounds.size.x : 1f;
                // Scales the sprite so its width equals the bubble diameter. With radius 0.45 and
                // a sprite 1 unit wide, the scale is 0.9.
                b.transform.localScale = Vector3.one * 2f * BubbleShield.BubbleRadius / size;
                _bubbles.Add(b);
                _popped.Add(false);
            }
            // Extra bubbles are trimmed from the end, so the remaining indices keep their popped
            // state.
            while (_bubbles.Count > count)
            {
                Object.Destroy(_bubbles[_bubbles.Count - 1].gameObject);
                _bubbles.RemoveAt(_bubbles.Count - 1);
                _popped.RemoveAt(_popped.Count - 1);
            }
        }

        private Vector2 BubblePosition(int i)
        {
            var col = _player.GetComponent<Collider2D>();
            // The orbit radius is the player collider's larger half-extent plus Gap plus
            // BubbleRadius. Without a collider that is 1 + 0.5 + 0.45 = 1.95.
            float radius = (col != null ? Mathf.Max(col.bounds.extents.x, col.bounds.extents.y) : 1f)
                         + BubbleShield.Gap + BubbleShield.BubbleRadius;
            // The base angle makes a full turn every TurnTime seconds of network time. Bubble i is
            // offset by i/count of a turn, so two bubbles sit opposite each other.
            float angle = (float)(PhotonNetwork.Time % BubbleShield.TurnTime) / BubbleShield.TurnTime * Mathf.PI * 2f
                        + (float)i / _bubbles.Count * Mathf.PI * 2f;
            return (Vector2)_player.transform.position
                 + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
        }

        private void Update()
        {
            if (_player == null) return;
            // Resize runs first so the loop below and CatchBullets see lists that match the
            // current copy count.
            Resize();
            // Bubbles are hidden while the player is dead and once popped.
            bool dead = _player.data.dead;
            for (int i = 0; i < _bubbles.Count; i++)
            {
                var renderer = _bubbles[i];
                bool show = !dead && !_popped[i];
                renderer.enabled = show;
                if (show) renderer.transform.position = BubblePosition(i);
            }
            // A dead player's bubbles neither show nor catch.
            if (!dead) CatchBullets();
        }

        private void CatchBullets()
        {
            // Checking Time.frameCount lets one FindObjectsOfType call serve every shield in the
            // same frame.
            if (_bulletsFrame != Time.frameCount)
            {
                _bulletsFrame = Time.frameCount;
                _bullets = Object.FindObjectsOfType<ProjectileHit>();
            }
            foreach (var ph in _bullets)
            {
                // Skips bullets with no owner and bullets from the shield owner's team, the owner
                // included.
                if (ph == null || ph.ownPlayer == null || ph.ownPlayer.teamID == _player.teamID) continue;
                var view = ph.GetComponent<PhotonView>();
                var move = ph.GetComponent<MoveTransform>();
                // Only the machine that owns the bullet's PhotonView tests it. That way each
                // bullet is judged once, by the machine allowed to destroy it over the network.
                if (view == null || !view.IsMine || move == null) continue;

                // The segment the bullet covered over the last frame.
                Vector2 to = ph.transform.position;
                // Works back from velocity to last frame's position, so a fast bullet that jumped
                // past a bubble in one frame is still caught.
                Vector2 from = to - (Vector2)move.velocity * move.multiplier * Time.deltaTime;

                for (int i = 0; i < _bubbles.Count; i++)
                {
                    if (_popped[i]) continue;
                    // Catch distance is measured from the bubble centre and is wider than
                    // BubbleRadius.
                    if (DistanceToSegment(BubblePosition(i), from, to) > 0.75f) continue;
                    _popped[i] = true;
                    // The RPC carries the index and position, so every machine marks the same
                    // bubble and plays the pop at the same spot.
                    NetworkingManager.RPC(typeof(BubbleShieldMono), nameof(RPCA_Pop),
                        _player.playerID, i, BubblePosition(i));
                    PhotonNetwork.Destroy(ph.gameObject);
                    // One bullet pops at most one bubble; the outer loop then moves on to the next
                    // bullet.
                    break;
                }
            }
        }

        /// <summary>
        /// Distance from p to segment ab. It projects p onto the segment, clamps to the ends and
        /// measures to that point. For a=(0,0), b=(2,0), p=(1,1), t is 0.5 and the result is 1. A
        /// segment with squared length under 1e-4 uses point a.
        /// </summary>
        private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            float t = ab.sqrMagnitude > 1e-4f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return Vector2.Distance(p, a + ab * t);
        }

        [UnboundRPC]
        private static void RPCA_Pop(int playerId, int index, Vector2 at)
        {
            // Players are looked up by ID. A missing player or shield is skipped, but the sound
            // and ring still play.
            var player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            var mono = player != null ? player.GetComponent<BubbleShieldMono>() : null;
            // The index check covers a shield that has fewer bubbles on this machine.
            if (mono != null && index < mono._popped.Count) mono._popped[index] = true;
            // Heals a fraction of max health: with PopHeal 0.2 and 125 max health, that is 25.
            if (player != null && !player.data.dead) player.data.healthHandler.Heal(player.data.maxHealth * BubbleShield.PopHeal);

            Sounds.Play(Sounds.Bubble, at, pitch: 1.8f, volume: 0.6f);
            // Runs on the mod instance, so the ring keeps animating even if the shield is
            // destroyed.
            LanroRex.Instance.StartCoroutine(Pop(at));
        }

        private static IEnumerator Pop(Vector2 at)
        {
            // Over 0.25 seconds the ring grows from 0.9 to 2 times scale while its alpha falls
            // from 1 to 0.
            var ring = Sprites.Create("Bubble Shield pop", Sprites.Ring, at, 1f, BubbleShield.Tint, order: 59);
            for (float t = 0; t < 0.25f; t += Time.deltaTime)
            {
                float k = t / 0.25f;
                ring.transform.localScale = Vector3.one * Mathf.Lerp(0.9f, 2f, k);
                ring.color = new Color(BubbleShield.Tint.r, BubbleShield.Tint.g, BubbleShield.Tint.b, 1f - k);
                yield return null;
            }
            Object.Destroy(ring.gameObject);
        }
    }
}
