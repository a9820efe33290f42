/*
 * Defines the Surprise Delivery card and the networked crate drops it makes. RPCA_Deliver is the
 * entry point for a drop, and only the host acts on it: it removes that player's previous crates
 * and spawns up to three new ones through PhotonNetwork. Spawn then sends RPCA_Setup, which waits
 * for the object's view to exist and then parents, scales and weights it. Delivered records each
 * player's crates, so a new batch or OnPointEnd can remove them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JeusticeHazards.MapObjects;
using Photon.Pun;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;
using LanroRex.Art;
using Random = UnityEngine.Random;

namespace LanroRex.Cards
{
    /// <summary>
    /// My block drops crates in front of me. A new batch replaces the old one, so I can only have one set.
    /// The crates are real map objects, so everyone sees them and they sit there like barricades.
    /// </summary>
    public class SurpriseDelivery : ChaosCard
    {
        public static CardInfo Card;

        public const float Cooldown = 5f;
        public const int Crates = 3;
        public const float KegChance = 0.1f;
        public const float Heaviness = 2f;
        public const float CrateSize = 2f;
        private const string PrefabRoot = "4 Map Objects/io.olavim.rounds.mapsextended/RootMapObjectManager/";
        private const string CratePrefab = PrefabRoot + "MapsExt.MapObjects.BoxData";
        private const string KegPrefab = PrefabRoot + "JeusticeHazards.MapObjects.PowderKegData";

        // The crates each player has out right now, so a new batch can clear the old one and the point end can clear them all.
        private static readonly Dictionary<int, List<GameObject>> Delivered = new();

        /// <summary>
        /// Each extra copy halves the cooldown: one copy gives 5 s, two give 2.5 s, three give 1.25
        /// s. Zero copies also give 5 s because of the Max.
        /// </summary>
        internal static float CooldownFor(Player player) => Cooldown * Mathf.Pow(0.5f, Mathf.Max(0, ChaosCard.Count(player, Card) - 1));

        protected override string GetTitle() => "Surprise Delivery";

        protected override string GetDescription() => "Blocking drops 3 heavy crates in front of you. A new batch replaces the old one. Sometimes you get unlucky...\n<color=#FFD24A>Combo with Landmines + Hot Potato</color>";

        protected override GameObject GetCardArt() => CardArt.Template<SurpriseDeliveryArt>("Surprise Delivery art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;

        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.NatureBrown;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("HP", "+20%"),
            Stat("Block CD", "-15%"),
            Stat("Cooldown", Cooldown + "s", positive: false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            // Health 1.2 and block cooldown 0.85 match the +20% HP and -15% Block CD stat lines.
            statModifiers.health = 1.2f;
            block.cdMultiplier = 0.85f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // GetOrAdd keeps a single mono no matter how many copies are held.
            player.gameObject.GetOrAddComponent<SurpriseDeliveryMono>();
            Combos.MergeSoon(player);
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Only the last copy of the card takes the mono with it.
            if (ChaosCard.Count(player, Card) <= 1) Object.Destroy(player.GetComponent<SurpriseDeliveryMono>());
        }

        /// <summary>
        /// Host work runs on the master client, or locally in offline mode.
        /// </summary>
        private static bool IsHost => PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode;

        [UnboundRPC]
        internal static void RPCA_Deliver(int playerId, Vector2 at, float side)
        {
            // Only the host spawns, so a batch is created once even when many clients receive the
            // RPC; with no current map nothing happens.
            if (!IsHost || MapManager.instance == null || MapManager.instance.currentMap == null)
            {
                return;
            }
            // Offsets from the drop point: two crates side by side and one on top between them.
            // side mirrors x, so with side -1 the first crate lands at (-2.4, 1.3) from at.
            Vector2[] spots = { new(2.4f, 1.3f), new(4.5f, 1.3f), new(3.45f, 3.4f) };
            if (!Delivered.TryGetValue(playerId, out List<GameObject> crates))
            {
                Delivered[playerId] = crates = new List<GameObject>();
            }
            // The old batch is removed before the new one spawns, and the same list object stays
            // in Delivered.
            foreach (GameObject old in crates) Remove(old);
            crates.Clear();
            // Take(Crates) caps the batch at three. A spot already filled by a solid collider is
            // skipped, so a batch can have fewer crates.
            foreach (Vector2 spot in spots.Take(Crates))
            {
                Vector2 position = at + new Vector2(spot.x * side, spot.y);
                if (Blocked(position))
                {
                    continue;
                }
                // Each crate rolls on its own, with a 10% chance to be a powder keg.
                GameObject box = Spawn(Random.value < KegChance, position, CrateSize, Heaviness);
                // A failed spawn returns null and is left out of the list.
                if (box != null)
                {
                    crates.Add(box);
                }
            }
        }

        // One path spawns both crates and kegs.
        internal static GameObject Spawn(bool keg, Vector2 position, float size, float heaviness)
        {
            GameObject crate;
            try
            {
                // Any exception from Instantiate is logged and turned into null, so the rest of
                // the batch still runs.
                crate = PhotonNetwork.Instantiate(keg ? KegPrefab : CratePrefab, position, Quaternion.identity, 0, new object[] { "lateInstantiated" });
            }
            catch (System.Exception e)
            {
                LanroRex.Log.LogWarning("Couldn't spawn a " + (keg ? "keg" : "crate") + ": " + e.Message);
                return null;
            }
            // The setup values travel by view ID, because a GameObject reference only has meaning
            // on this client.
            NetworkingManager.RPC(typeof(SurpriseDelivery), nameof(RPCA_Setup), crate.GetComponent<PhotonView>().ViewID, keg, size, heaviness);
            return crate;
        }

        private static bool Blocked(Vector2 position)
        {
            // Any solid collider that isn't part of a player blocks the spot.
            foreach (Collider2D hit in Physics2D.OverlapBoxAll(position, Vector2.one * CrateSize * 0.9f, 0f))
            {
                if (!hit.isTrigger && hit.GetComponentInParent<Player>() == null)
                {
                    return true;
                }
            }
            return false;
        }

        [UnboundRPC]
        private static void RPCA_Setup(int viewId, bool keg, float size, float heaviness)
        {
            // Runs on the plugin instance, because this static method has no MonoBehaviour of its
            // own to run a coroutine.
            LanroRex.Instance.StartCoroutine(Setup(viewId, keg, size, heaviness));
        }

        private static IEnumerator Setup(int viewId, bool keg, float size, float heaviness)
        {
            PhotonView view = null;
            // This RPC can arrive before the networked object exists here, so it polls each frame
            // for up to two seconds and then gives up without a message.
            for (float t = 0f; t < 2f; t += Time.deltaTime)
            {
                if ((view = PhotonNetwork.GetPhotonView(viewId)) != null) break;
                yield return null;
            }
            if (view == null)
            {
                yield break;
            }
            GameObject box = view.gameObject;
            // Parented to the map so a new map takes it with it instead of leaving it behind.
            if (MapManager.instance != null && MapManager.instance.currentMap != null)
            {
                box.transform.SetParent(MapManager.instance.currentMap.Map.transform, true);
            }
            // Scale and physics are set on each client the RPC reaches.
            box.transform.localScale = new Vector3(size, size, 1f);
            Rigidbody2D body = box.GetComponent<Rigidbody2D>();
            if (body != null)
            {
                body.isKinematic = false;
                body.simulated = true;
                // Mass is multiplied, so a heaviness of 2 doubles the prefab's own mass.
                body.mass *= heaviness;
            }
            // Kegs get their own mono.
            if (keg)
            {
                box.GetOrAddComponent<PowderKegMono>();
            }
        }

        internal static void Remove(GameObject crate)
        {
            if (crate == null)
            {
                return;
            }
            PhotonView view = crate.GetComponent<PhotonView>();
            // Only the owner or the master client may destroy a networked object, so on other
            // clients this does nothing. Deactivating first hides the crate at once.
            if (view != null && (view.IsMine || PhotonNetwork.IsMasterClient))
            {
                crate.SetActive(false);
                PhotonNetwork.Destroy(crate);
            }
        }

        // Crates are set pieces for the point they are in, not for the next one.
        internal static IEnumerator OnPointEnd(IGameModeHandler gm)
        {
            if (IsHost)
            {
                // Other clients still clear their own Delivered, which they never fill because
                // RPCA_Deliver returns early for them.
                foreach (GameObject old in Delivered.Values.SelectMany(l => l).ToList()) Remove(old);
            }
            Delivered.Clear();
            yield break;
        }
    }
}
