/*
 * Implements the Cannibalism card: deaths leave temporary graves, and players holding the card
 * heal by standing on one, with healing beyond full health going into a shield. A Harmony patch on
 * both death RPCs reports each death to Cannibalism.OnDeath. On the host, if anyone holds the
 * card, OnDeath finds a clear on-screen spot, spawns a networked object through SurpriseDelivery,
 * records its expiry in Graves and sends RPCA_Grave so each client adds a GraveMono to it.
 * GraveMono keeps a static list of live graves that CannibalMono searches every frame. Bury
 * removes a grave when its time runs out, and OnPointEnd clears all of them when a point ends.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using LanroRex.Art;
using LanroRex.Effects;
using TeltelinHazards.Content;

namespace LanroRex.Cards
{
    public class Cannibalism : ChaosCard
    {
        public static CardInfo Card;

        public const float HealPerSecond = 0.2f; // of max HP, while eating
        public const float ShieldCap = 0.5f;     // overeating tops at 50% max HP
        /// <summary>
        /// Seconds a grave lasts; Bury's expiry and GraveMono's flicker both count from it.
        /// </summary>
        public const float GraveLife = 20f;
        public const float GraveSize = 1.8f;     // grave size

        protected override string GetTitle()
        {
            return "Cannibalism";
        }

        protected override string GetDescription()
        {
            return "Every death leaves a grave for 20s. Stand on one to eat: 20% HP/s, extra becomes a shield.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<CannibalismArt>("Cannibalism art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Common;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.EvilPurple;
        }

        protected override CardInfoStat[] CardStats()
        {
            return new[]
            {
                Stat("Eating", "20% HP/s", true),
                Stat("Overeat shield", "50% HP", true),
                Stat("HP", "+30%", true),
                Stat("Speed", "+15%", true),
                Stat("Reload time", "+20%", false),
            };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // Multipliers for the displayed +30% HP, +15% speed and +20% reload time.
            statModifiers.health = 1.3f;
            statModifiers.movementSpeed = 1.15f;
            gun.reloadTime = 1.2f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            player.gameObject.GetOrAddComponent<CannibalMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            if (Count(player, Card) <= 1)
            {
                Object.Destroy(player.GetComponent<CannibalMono>());
            }
        }

        // — deaths leave graves —

        private static readonly Dictionary<GameObject, float> Graves = new Dictionary<GameObject, float>();

        /// <summary>
        /// Offline play counts as host, so graves still appear without a network.
        /// </summary>
        private static bool IsHost => PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode;

        // Called on every death; only the host spawns graves.
        internal static void OnDeath(Player player, Vector2 at)
        {
            // Non-hosts return at once; graves also need a loaded map.
            if (!IsHost || MapManager.instance == null || MapManager.instance.currentMap == null)
            {
                return;
            }
            // Someone actually wearing the card somewhere.
            if (!PlayerManager.instance.players.Any(p => p != null && Count(p, Card) > 0))
            {
                return;
            }
            // Clamped into view first; the blocked-spot search below starts from the clamped
            // point.
            at = OnScreen(at);
            // Prefer standing where the player fell; only shift up off anything solid.
            for (int shove = 0; shove < 4 && Blocked(at); at += Vector2.up * (GraveSize * 0.6f), shove++) { }
            // If even the last spot is blocked, this death leaves no grave.
            if (Blocked(at))
            {
                return;
            }
            GameObject grave = SurpriseDelivery.Spawn(false, at, GraveSize, 1f);
            // A null result means nothing was spawned, so no grave is recorded.
            if (grave == null)
            {
                return;
            }
            // Expiry time, which Bury polls.
            Graves[grave] = Time.time + GraveLife;
            // Sends the spawned object's view id so every client can find the object and dress it
            // as a grave.
            NetworkingManager.RPC(typeof(Cannibalism), nameof(RPCA_Grave), grave.GetComponent<PhotonView>().ViewID, player.playerID);
            LanroRex.Instance.StartCoroutine(Bury(grave));
        }

        // Keeps the grave inside the visible part of the screen.
        private static Vector2 OnScreen(Vector2 at)
        {
            // Falls back to Camera.main when MainCam is missing; with no camera at all the point
            // is returned unchanged.
            Camera cam = MainCam.instance != null ? MainCam.instance.cam : Camera.main;
            if (cam == null)
            {
                return at;
            }
            Vector3 vp = cam.WorldToViewportPoint(at);
            // Viewport margins: 6% from left and right, 10% from the bottom and 6% from the top; a
            // point at viewport x 1.2 is pulled to 0.94.
            vp.x = Mathf.Clamp(vp.x, 0.06f, 0.94f);
            vp.y = Mathf.Clamp(vp.y, 0.10f, 0.94f);
            return cam.ViewportToWorldPoint(vp);
        }

        // Any solid collider that isn't part of a player blocks the spot.
        private static bool Blocked(Vector2 position)
        {
            // The test box is 90% of the grave size, 1.62 units square and centred on the spot;
            // triggers and colliders under a Player don't count, so a body standing there doesn't
            // block the grave.
            foreach (Collider2D hit in Physics2D.OverlapBoxAll(position, Vector2.one * (GraveSize * 0.9f), 0f))
            {
                if (!hit.isTrigger && hit.GetComponentInParent<Player>() == null)
                {
                    return true;
                }
            }
            return false;
        }

        private static IEnumerator Bury(GameObject grave)
        {
            // Waits a frame at a time until the grave is destroyed, its entry is gone from Graves,
            // or its expiry passes.
            while (grave != null && Graves.TryGetValue(grave, out float dies) && Time.time < dies)
            {
                yield return null;
            }
            // Remove succeeds only if the entry is still there, so a grave OnPointEnd already
            // dropped isn't removed a second time.
            if (grave != null && Graves.Remove(grave))
            {
                SurpriseDelivery.Remove(grave);
            }
        }

        [UnboundRPC]
        private static void RPCA_Grave(int viewId, int deadId)
        {
            // Runs on every client; the spawned object may not have arrived yet, so dressing is
            // deferred to a coroutine.
            LanroRex.Instance.StartCoroutine(Dress(viewId));
        }

        // Waits up to two seconds for the spawned view to arrive, then dresses it as a grave.
        private static IEnumerator Dress(int viewId)
        {
            PhotonView view = null;
            // Looks the view up once a frame, adding frame time, until it is found or 2 seconds
            // have passed; the assignment in the condition keeps the last lookup.
            for (float t = 0f; t < 2f && (view = PhotonNetwork.GetPhotonView(viewId)) == null; t += Time.deltaTime)
            {
                yield return null;
            }
            if (view != null)
            {
                // GetOrAddComponent stops a repeated call from adding a second GraveMono.
                view.gameObject.GetOrAddComponent<GraveMono>();
            }
        }

        internal static IEnumerator OnPointEnd(IGameModeHandler gm)
        {
            // Only a host removes the graves; everyone forgets them.
            if (IsHost)
            {
                // Iterates a copy of the keys.
                foreach (GameObject grave in Graves.Keys.ToList())
                {
                    SurpriseDelivery.Remove(grave);
                }
            }
            // Cleared on every client; a running Bury loop then finds no entry and stops without
            // removing the grave again.
            Graves.Clear();
            yield break;
        }
    }

    public class GraveMono : MonoBehaviour
    {
        /// <summary>
        /// Graves that have started and are not disabled: each is added once in Start and dropped
        /// on disable or destroy.
        /// </summary>
        internal static readonly List<GraveMono> All = new List<GraveMono>();

        private SpriteRenderer _stone;
        private Collider2D _collider;
        private float _bornAt;

        private void Start()
        {
            _bornAt = Time.time;
            // The first collider found among the children is what Touches measures against.
            _collider = GetComponentInChildren<Collider2D>();
            // The stone stands in for the spawned object's own look.
            foreach (Renderer body in GetComponentsInChildren<Renderer>(true))
            {
                // Hides every renderer on the object, inactive ones included.
                body.enabled = false;
            }
            Sprite sprite = CardArt.Sprite("grave");
            _stone = Sprites.Create("Grave", sprite, transform.position, 1f, Color.white, 5);
            _stone.transform.SetParent(transform, false);
            _stone.transform.localPosition = Vector3.zero;
            // With no sprite the height is taken as 1; a sprite 2.1 units tall would be scaled by
            // 0.5.
            float height = sprite != null ? sprite.bounds.size.y : 1f;
            // The stone stands 1.05 units tall.
            _stone.transform.localScale = Vector3.one * (1.05f / height);
            Smoke.Puff(transform.position, 1.2f);
            All.Add(this);
        }

        // The player's position within the collider's bounds, padded by the player's size.
        public bool Touches(Player player)
        {
            // A disabled collider or an inactive grave can't be eaten from.
            if (_collider == null || !_collider.enabled || !gameObject.activeInHierarchy)
            {
                return false;
            }
            Bounds reach = _collider.bounds;
            // Expand grows the total size, so each side gains 0.65 × the player's x scale; at
            // scale 1 a player reaches the grave from 0.65 units beyond its collider.
            reach.Expand(new Vector3(1.3f, 1.3f, 0f) * player.transform.localScale.x);
            Vector3 feet = player.transform.position;
            // Uses the bounds' centre z in place of the player's z, so only x and y decide.
            return reach.Contains(new Vector3(feet.x, feet.y, reach.center.z));
        }

        private void Update()
        {
            if (_stone == null)
            {
                return;
            }
            // Flickers over the last three seconds, faster over the last one.
            float left = Cannibalism.GraveLife - (Time.time - _bornAt);
            // Off phases use 35% alpha rather than vanishing. With 2.5 s left it cycles 4 times a
            // second, opaque for 60% of each cycle; with 0.5 s left, 9 times a second.
            bool drawn = left > 3f || Mathf.Repeat(Time.time * (left > 1f ? 4f : 9f), 1f) < 0.6f;
            _stone.color = new Color(1f, 1f, 1f, drawn ? 1f : 0.35f);
        }

        private void OnDisable()
        {
            All.Remove(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
            // A stone still parented to the grave goes with it; only a stone moved elsewhere is
            // destroyed here.
            if (_stone != null && _stone.transform.parent != transform)
            {
                Destroy(_stone.gameObject);
            }
        }
    }

    // Attached while the card is equipped: eats from any grave the player stands on.
    public class CannibalMono : MonoBehaviour
    {
        private Player _player;
        [HideWhenVanished]
        private SpriteRenderer _jawTop;
        [HideWhenVanished]
        private SpriteRenderer _jawBottom;
        /// <summary>
        /// Set by Update each frame and read by LateUpdate to show or hide the jaws.
        /// </summary>
        private bool _eating;
        private float _nextCrumb;
        /// <summary>
        /// Last time a grave was eaten from; the loop sound is stopped 0.2 s after it.
        /// </summary>
        private float _lastAte;
        private AudioSource _sound;

        private static readonly Color Bone = new Color(0.95f, 0.9f, 0.85f);
        private static readonly Color Meat = new Color(0.75f, 0.12f, 0.15f);

        private void Start()
        {
            _player = GetComponent<Player>();
            _jawTop = Sprites.Create("Cannibalism jaw", CardArt.Sprite("jaw_top"), transform.position, 1f, Color.white, 61);
            _jawBottom = Sprites.Create("Cannibalism jaw", CardArt.Sprite("jaw_bottom"), transform.position, 1f, Color.white, 61);
            // Jaws start hidden until eating begins.
            _jawTop.enabled = _jawBottom.enabled = false;
        }

        private void Update()
        {
            // Reset every frame, so any early return below leaves it false.
            _eating = false;
            // The sound outlasts eating by 0.2 s, so a brief break in contact doesn't restart the
            // loop.
            if (_sound != null && Time.time - _lastAte > 0.2f)
            {
                Destroy(_sound.gameObject);
                _sound = null;
            }
            CharacterData data = _player != null ? _player.data : null;
            // Dead, idle or raging players don't eat.
            if (data == null || data.dead || !data.isPlaying || DenialOfDeath.IsRaging(_player))
            {
                return;
            }
            // Takes the first touching grave in list order, so standing on two graves eats from
            // only one.
            GraveMono grave = GraveMono.All.FirstOrDefault(g => g != null && g.Touches(_player));
            if (grave == null)
            {
                return;
            }
            _eating = true;
            _lastAte = Time.time;
            if (_sound == null)
            {
                _sound = Sounds.PlayLoop(Sounds.Cannibalism, transform.position);
            }
            // Each copy adds another 20% per second; at least one copy is used even if the count
            // reads zero.
            int copies = Mathf.Max(1, ChaosCard.Count(_player, Cannibalism.Card));
            // Example: max HP 200, two copies, a 0.02 s frame gives 200 × 0.2 × 2 × 0.02 = 1.6.
            float heal = data.maxHealth * Cannibalism.HealPerSecond * copies * Time.deltaTime;
            // At 199.5 of 200 HP this heals 0.5; above max HP it heals 0.
            float healed = Mathf.Clamp(data.maxHealth - data.health, 0f, heal);
            data.health += healed;
            // Leftover heal goes to the shield, with 50% of max HP (100 for 200 HP) passed as its
            // cap.
            float overeat = heal - healed;
            if (overeat > 0f)
            {
                ShieldMono.Of(_player).TopUp(overeat, data.maxHealth * Cannibalism.ShieldCap);
            }
            if (Time.time >= _nextCrumb)
            {
                // Crumbs spawn at most once every 0.12 s.
                _nextCrumb = Time.time + 0.12f;
                // Started on the plugin instance, so a crumb finishes its flight even if this
                // component is destroyed.
                LanroRex.Instance.StartCoroutine(Crumb(grave.transform.position, transform.position));
            }
        }

        private static IEnumerator Crumb(Vector3 from, Vector3 to)
        {
            // Each crumb is bone or meat coloured with even odds.
            SpriteRenderer bit = Sprites.Create("Cannibalism crumb", Sprites.Circle, from, 0.25f,
                UnityEngine.Random.value < 0.5f ? Bone : Meat, 59);
            // Random start offset: up to 0.4 units left or right and up to 0.5 up.
            Vector3 offset = new Vector3(UnityEngine.Random.Range(-0.4f, 0.4f), UnityEngine.Random.Range(0f, 0.5f), 0f);
            for (float t = 0f; t < 0.3f && bit != null; t += Time.deltaTime)
            {
                float a = t / 0.3f;
                // Flies over 0.3 s from the grave to 1.4 units above the player, arcing up to 0.8
                // units higher at the midpoint; the end point is fixed at the start and doesn't
                // follow the player.
                bit.transform.position = Vector3.Lerp(from + offset, to + Vector3.up * 1.4f, a)
                    + Vector3.up * (Mathf.Sin(a * Mathf.PI) * 0.8f);
                yield return null;
            }
            if (bit != null)
            {
                Destroy(bit.gameObject);
            }
        }

        // After movement, so the jaws follow the player without lagging a frame.
        private void LateUpdate()
        {
            if (_jawTop == null || _player == null)
            {
                return;
            }
            // The jaws show only on frames where Update found a grave.
            _jawTop.enabled = _jawBottom.enabled = _eating;
            if (!_eating)
            {
                return;
            }
            float s = transform.localScale.x;
            // The jaws open and close with |sin| at 14 radians a second, up to 0.25 units each
            // way, scaled with the player.
            float bob = Mathf.Abs(Mathf.Sin(Time.time * 14f)) * 0.25f * s;
            Vector3 mouth = transform.position + Vector3.up * 1.4f * s;
            _jawTop.transform.position = mouth + Vector3.up * bob;
            _jawBottom.transform.position = mouth - Vector3.up * bob;
            _jawTop.transform.localScale = _jawBottom.transform.localScale = Vector3.one * s * 0.9f;
        }

        private void OnDestroy()
        {
            if (_sound != null)
            {
                Destroy(_sound.gameObject);
            }
            // Destroys the loop sound and both jaw objects this component created.
            foreach (SpriteRenderer jaw in new[] { _jawTop, _jawBottom })
            {
                if (jaw != null)
                {
                    Destroy(jaw.gameObject);
                }
            }
        }
    }

    // A player who was alive and playing before the death call and is dead or hidden after
    // it leaves a grave where they stood.
    [HarmonyPatch]
    internal static class CannibalismDeathPatch
    {
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            // Patches both the normal and the revive death RPC.
            yield return AccessTools.Method(typeof(HealthHandler), "RPCA_Die");
            yield return AccessTools.Method(typeof(HealthHandler), "RPCA_Die_Phoenix");
        }

        /// <summary>
        /// ___data is the HealthHandler's data field, injected by Harmony; running before the
        /// original, this captures the state the death can change.
        /// </summary>
        private static void Prefix(CharacterData ___data, out bool __state)
        {
            __state = ___data != null && ___data.isPlaying && !___data.dead
                && ___data.gameObject.activeSelf;
        }

        private static void Postfix(CharacterData ___data, bool __state)
        {
            if (__state && ___data != null && (___data.dead || !___data.gameObject.activeSelf))
            {
                if (___data.player != null)
                {
                    // Position is read after the original method has run.
                    Cannibalism.OnDeath(___data.player, ___data.player.transform.position);
                }
            }
        }
    }
}
