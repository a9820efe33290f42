using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LanroRex.Art;
using LanroRex.Core;
using Photon.Pun;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>
    /// Death and Decay: bullets leave an expanding, deadly gas cloud behind them.
    /// </summary>
    /// <remarks>
    /// Hits of your own bullets leave a plum/purple/violet gas cloud for 10s
    /// that grows from 2m out to 5m over its life. Players standing in it,
    /// other than your teammates, take damage worth 60% of your DPS per
    /// second, ticked every 0.25s; each client damages the players it owns.
    ///
    /// The effect is the gas of the vanilla Toxic Cloud card, scrubbed of the
    /// card's behaviours and networking, with plain puffs as a fallback.
    ///
    /// The cloud sits a little off whatever wall the bullet struck, and a
    /// 32-ray wall scan every 0.5s keeps its puffs from reaching through
    /// walls.
    /// </remarks>
    public class DeathAndDecay : ChaosCard
    {
        /// <summary>
        /// The cloud's plum, purple and violet.
        /// </summary>
        public static readonly Color Plum = new Color(0.24f, 0.06f, 0.32f);
        public static readonly Color Purple = new Color(0.52f, 0.16f, 0.78f);
        public static readonly Color Violet = new Color(0.78f, 0.5f, 0.98f);

        /// <summary>
        /// Assigned by Loader.PrepareCards.
        /// </summary>
        public static CardInfo Card;

        /// <summary>
        /// How long a cloud lasts.
        /// </summary>
        public const float Lifetime = 10f;

        /// <summary>
        /// Radius of a fresh cloud.
        /// </summary>
        public const float StartRadius = 2f;

        /// <summary>
        /// Radius of a spent cloud.
        /// </summary>
        public const float EndRadius = 5f;

        /// <summary>
        /// The cloud's damage per second, as a share of your DPS.
        /// </summary>
        public const float DpsShare = 0.6f;

        /// <summary>
        /// The most clouds one player may have lying around at once.
        /// </summary>
        public const int MaxPerPlayer = 20;

        /// <summary>
        /// How often the clouds hurt.
        /// </summary>
        public const float Tick = 0.25f;

        protected override string GetTitle() => "Death and Decay";
        protected override string GetDescription() => "Wherever your bullets hit, they leave a growing cloud of decay for 10s.";
        protected override GameObject GetCardArt() => CardArt.Template<DeathAndDecayArt>("Death and Decay art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.PoisonGreen;

        protected override CardInfoStat[] CardStats() => new[]
        {
            ChaosCard.Stat("Decay cloud", "60% DPS/s", positive: true),
            ChaosCard.Stat("Damage", "+40%", positive: true),
            ChaosCard.Stat("Bullet speed", "+30%", positive: true),
            ChaosCard.Stat("ATKSPD", "-50%", positive: false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // These multipliers are shown on the card as +40% damage, +30% bullet speed and −50%
            // ATKSPD.
            gun.damage = 1.4f;
            gun.projectileSpeed = 1.3f;
            gun.attackSpeed = 1.5f;
        }

        internal static IEnumerator OnPointStart(IGameModeHandler gm)
        {
            // Clearing at point start keeps clouds from the last point from lingering into this
            // one.
            DecayCloud.ClearAll();
            yield break;
        }
    }

    /// <summary>
    /// A single expanding gas cloud.
    /// </summary>
    public class DecayCloud : MonoBehaviour
    {
        /// <summary>
        /// All clouds by key. Every client keeps its copies, each computing
        /// its own damage for the players it owns.
        /// </summary>
        private static readonly Dictionary<string, DecayCloud> All = new Dictionary<string, DecayCloud>();

        /// <summary>
        /// Clouds placed per player, giving each new cloud its id.
        /// </summary>
        private static readonly Dictionary<int, int> Placed = new Dictionary<int, int>();

        /// <summary>
        /// The vanilla gas effect prefab, scrubbed of the card's behaviours,
        /// or a plain puff-particle fallback if the vanilla effect cannot be
        /// found.
        /// </summary>
        private static GameObject _template;

        /// <summary>
        /// Whether the vanilla gas search has been done.
        /// </summary>
        private static bool _searched;

        /// <summary>
        /// Takes the form "ownerId:cloudId". Both parts come from the sender, so every client uses
        /// the same key for the same cloud.
        /// </summary>
        private string _key;
        private Player _owner;
        private float _perSecond;
        /// <summary>
        /// Seconds since this client built the cloud. It drives both the radius and expiry.
        /// </summary>
        private float _age;

        /// <summary>
        /// The cloud's current radius.
        /// </summary>
        private float Radius => Mathf.Lerp(DeathAndDecay.StartRadius, DeathAndDecay.EndRadius, Mathf.Clamp01(_age / DeathAndDecay.Lifetime));

        /// <summary>
        /// Asks the whole room to grow a cloud where a bullet hit. Called by
        /// DeathAndDecayHitPatch on the bullet's owner client.
        /// </summary>
        internal static void Place(Player owner, Vector2 at, Vector2 normal)
        {
            // A missing entry reads as 0, so an owner's clouds get ids 0, 1, 2 and so on. Nothing
            // here resets the count, so ids keep rising across points.
            Placed.TryGetValue(owner.playerID, out var count);
            Placed[owner.playerID] = count + 1;
            // Worked out once on the owner's client and sent along, so every client ticks the same
            // damage.
            var perSecond = PlayerDps.Estimate(owner) * DeathAndDecay.DpsShare;

            // A little off whatever wall the bullet struck, so the cloud
            // billows out from it.
            var center = at + normal.normalized * 0.4f;
            // The RPC sends the pre-increment count as the cloud id.
            NetworkingManager.RPC(typeof(DecayCloud), nameof(RPCA_Place),
                owner.playerID, count, center, perSecond);
        }

        [UnboundRPC]
        private static void RPCA_Place(int ownerId, int cloudId, Vector2 at, float perSecond)
        {
            // The owner may have left by the time the RPC arrives. In that case no cloud is built.
            var owner = PlayerManager.instance.players.Find(p => p.playerID == ownerId);
            if (owner == null)
                return;

            // Enforce the cap locally: drop the owner's oldest cloud.
            var mine = All.Values.Where(c => c != null && c._owner == owner).ToList();
            // Each client drops the oldest cloud before adding, so no owner ever has more than 20
            // clouds on that client.
            if (mine.Count >= DeathAndDecay.MaxPerPlayer)
            {
                // Sorting by age, descending, puts the oldest cloud at index 0.
                mine.Sort((a, b) => b._age.CompareTo(a._age));
                mine[0].Remove();
            }

            // Puffs are emitted at local offsets from this position.
            var go = new GameObject("Decay cloud") { transform = { position = at } };
            var cloud = go.AddComponent<DecayCloud>();
            cloud._key = $"{ownerId}:{cloudId}";
            cloud._owner = owner;
            cloud._perSecond = perSecond;
            cloud.Dress();
            All[cloud._key] = cloud;
        }

        /// <summary>
        /// Removes every cloud (round end, so none linger into the next round).
        /// </summary>
        internal static void ClearAll()
        {
            // The copy is needed because Remove edits All while this loop runs.
            foreach (var cloud in All.Values.ToList())
            {
                if (cloud != null)
                    cloud.Remove();
            }
            // This also drops entries whose clouds were already destroyed and read as null.
            All.Clear();
        }

        /// <summary>
        /// Forgets this cloud and destroys it.
        /// </summary>
        private void Remove()
        {
            All.Remove(_key);
            Destroy(gameObject);
        }

        /// <summary>
        /// 32 rays over a half-second wall scan are 64 raycasts a second: light.
        /// </summary>
        private const int Rays = 32;
        private const float RayRefresh = 0.5f;

        private float _sinceRays = RayRefresh;

        /// <summary>
        /// How far the cloud's puffs may reach in each scan direction.
        /// </summary>
        private readonly float[] _reach = new float[Rays];

        /// <summary>
        /// Each player's damage clock in this cloud.
        /// </summary>
        private readonly Dictionary<Player, float> _sinceTick = new Dictionary<Player, float>();

        /// <summary>
        /// Ages the cloud, rescans the walls, puffs and hurts.
        /// </summary>
        private void Update()
        {
            _age += Time.deltaTime;
            // The cloud is also removed once its owner's Player object is gone. This means Hurt
            // never sees a null owner.
            if (_age >= DeathAndDecay.Lifetime || _owner == null)
            {
                Remove();
                return;
            }

            _sinceRays += Time.deltaTime;
            if (_sinceRays >= RayRefresh)
                FindWalls();

            // Keep puffing in proportion to the cloud's size, stopping 1.2s
            // before the cloud ends.
            if (DeathAndDecay.Lifetime - _age > 1.2f)
            {
                // The puff rate is 12 + 10 × radius per second: 32/s at 2m and 62/s at 5m.
                _toEmit += Time.deltaTime * (12f + 10f * Radius);
                int count = Mathf.FloorToInt(_toEmit);
                // The fractional remainder carries to the next frame, so slow or fast frame rates
                // emit the same total.
                _toEmit -= count;
                Emit(count);
            }

            Hurt();
        }

        /// <summary>
        /// Where the cloud may fill, as one radius per direction. Dressing runs
        /// this before the first puffs, and it refreshes every half second.
        /// </summary>
        private void FindWalls()
        {
            _sinceRays = 0f;
            Vector2 here = transform.position;
            for (int r = 0; r < Rays; r++)
            {
                // Rays are evenly spaced 11.25° apart. Ray 0 points along +x and ray 8 points
                // straight up.
                float a = r * Mathf.PI * 2f / Rays;
                var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                // A direction with no wall reads as EndRadius (5m).
                _reach[r] = WallDistance(here, dir, DeathAndDecay.EndRadius);
            }
        }

        /// <summary>
        /// The distance to the nearest solid wall, scanning every hit rather
        /// than only the first. Triggers, background objects, players, bullets
        /// and dynamic bodies are not walls.
        /// </summary>
        private static float WallDistance(Vector2 from, Vector2 dir, float max)
        {
            // If this layer does not exist, NameToLayer returns −1. No object has that layer, so
            // the check then filters nothing.
            int background = LayerMask.NameToLayer("BackgroundObject");
            float distance = max;
            // Every hit is taken because the nearest collider may not be a wall. The minimum is
            // kept, so hit order does not matter.
            foreach (var hit in Physics2D.RaycastAll(from, dir, max))
            {
                var col = hit.collider;
                if (col == null || col.isTrigger || col.gameObject.layer == background)
                    continue;
                if (col.GetComponentInParent<Player>() != null ||
                    col.GetComponentInParent<ProjectileHit>() != null)
                    continue;
                // Static and kinematic bodies still count as walls.
                if (col.attachedRigidbody != null && col.attachedRigidbody.bodyType == RigidbodyType2D.Dynamic)
                    continue;
                distance = Mathf.Min(distance, hit.distance);
            }
            return distance;
        }

        /// <summary>
        /// One burst of puffs scattered over the cloud.
        /// </summary>
        private void Emit(int count)
        {
            float r = Radius;
            for (int n = 0; n < count; n++)
            {
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                // The angle maps onto the ray slots. Random.value can be exactly 1, giving slot
                // 32, and the modulo wraps it to ray 0. (i + 1) % Rays wraps ray 31 onto ray 0.
                float slot = a / (Mathf.PI * 2f) * Rays;
                int i = Mathf.FloorToInt(slot) % Rays;
                // The reach is interpolated between the two nearest rays. At slot 8.5 it is
                // halfway between reach[8] and reach[9].
                float wall = Mathf.Lerp(_reach[i], _reach[(i + 1) % Rays], slot - Mathf.Floor(slot));

                // The base size grows with the radius: 0.91 at 2m and 1.45 at 5m, then scaled by a
                // random 0.9–1.4.
                float size = UnityEngine.Random.Range(0.9f, 1.4f) * (0.55f + 0.18f * r);
                // Keep the puff's centre inside both the cloud's radius and
                // the wall, allowing a little of the puff past either.
                float far = Mathf.Max(0f, Mathf.Min(r - size * 0.3f, wall - size * 0.45f));

                var ray = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                // The square root of a random value spreads puffs evenly over the disc's area
                // instead of bunching them at the centre.
                var emitParams = new ParticleSystem.EmitParams
                {
                    position = ray * far * Mathf.Sqrt(UnityEngine.Random.value),
                    velocity = UnityEngine.Random.insideUnitCircle * 0.35f,
                    startSize = size,
                    startLifetime = UnityEngine.Random.Range(1.3f, 1.9f),
                    startColor = PuffColor(),
                    rotation = UnityEngine.Random.Range(0f, 360f),
                    // No shape: the puff appears exactly where it was placed.
                    applyShapeToPosition = false,
                };
                // The position is an offset from the cloud because Setup makes the system simulate
                // in local space.
                _gas.Emit(emitParams, 1);
            }
        }

        /// <summary>
        /// A puff's start tint: mostly plum, some purple, a little violet.
        /// </summary>
        private static Color PuffColor()
        {
            float pick = UnityEngine.Random.value;
            // The split is 35% near plum, 45% near purple and 20% near violet.
            if (pick < 0.35f)
                return Color.Lerp(DeathAndDecay.Plum, DeathAndDecay.Purple, UnityEngine.Random.Range(0f, 0.2f));
            if (pick < 0.8f)
                return Color.Lerp(DeathAndDecay.Purple, DeathAndDecay.Plum, UnityEngine.Random.Range(0f, 0.25f));
            return Color.Lerp(DeathAndDecay.Violet, DeathAndDecay.Purple, UnityEngine.Random.Range(0f, 0.3f));
        }

        /// <summary>
        /// Damage ticks against players standing in the cloud, the owner's
        /// teammates excepted. Each client only damages players it owns.
        /// </summary>
        private void Hurt()
        {
            Vector2 at = transform.position;
            float r = Radius;

            foreach (var player in PlayerManager.instance.players)
            {
                // The owner is hurt by their own cloud, while the owner's teammates are not.
                // IsMine means only the client that owns a player damages that player, so one hit
                // is never applied once per client.
                if (player == null || (player != _owner && player.teamID == _owner.teamID)
                    || !player.data.view.IsMine || player.data.dead || !player.data.isPlaying
                    || Vector2.Distance(player.transform.position, at) > r
                    || AchooMono.BehindWall(at, player.transform.position))
                {
                    // Leaving the cloud resets the clock, so a player who re-enters waits a full
                    // tick before taking damage.
                    _sinceTick.Remove(player);
                    continue;
                }

                _sinceTick.TryGetValue(player, out var since);
                since += Time.deltaTime;
                // Long frames catch up. A 0.6s frame deals two ticks and carries 0.1s to the next
                // frame.
                while (since >= DeathAndDecay.Tick)
                {
                    since -= DeathAndDecay.Tick;
                    Vector2 direction = (Vector2)player.transform.position - at;
                    direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector2.up;
                    // Each tick deals a quarter of the per-second value. At 40 per second that is
                    // 10 per tick.
                    player.data.healthHandler.CallTakeDamage(direction * _perSecond * DeathAndDecay.Tick,
                        player.transform.position, null, _owner, true);
                }
                _sinceTick[player] = since;
            }
        }

        /// <summary>
        /// Dresses a fresh cloud with plum/purple/violet gas.
        /// </summary>
        private void Dress()
        {
            // Parenting to the cloud makes the effect follow it and be destroyed with it. The
            // template sits under an inactive holder, so the copy is switched on here.
            var fx = Instantiate(Template(), transform.position, Quaternion.identity, transform);
            fx.SetActive(true);
            _gas = fx.GetComponent<ParticleSystem>();
            _gas.Play();

            // Before the first puff, so they are born under the fitted shape.
            FindWalls();
            // Without the scan above, every reach would be 0 and these first puffs would all start
            // at the centre.
            Emit(6);
        }

        private float _toEmit;
        private ParticleSystem _gas;

        /// <summary>
        /// Finds (or builds) the gas effect: the gas of the vanilla Toxic
        /// Cloud card, copied and stripped of its line renderers, behaviours
        /// and networking. Falls back to plain puff particles if the vanilla
        /// effect cannot be found.
        /// </summary>
        private static GameObject Template()
        {
            // Runs only once. The fallback result is cached as well, so later clouds never repeat
            // the search.
            if (_searched)
                return _template;
            _searched = true;

            var holder = new GameObject("Death and Decay gas (inactive)");
            // The inactive holder keeps the template from showing or simulating. DontDestroyOnLoad
            // keeps it across scene loads.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            try
            {
                var prefab = VanillaGas();
                if (prefab != null)
                {
                    var gas = UnityEngine.Object.Instantiate(prefab, holder.transform);
                    gas.name = "Decay gas";
                    foreach (var lr in gas.GetComponentsInChildren<LineRenderer>(true))
                        UnityEngine.Object.DestroyImmediate(lr.gameObject == gas ? (UnityEngine.Object)lr : lr.gameObject);
                    foreach (var behaviour in gas.GetComponentsInChildren<MonoBehaviour>(true).Reverse())
                        UnityEngine.Object.DestroyImmediate(behaviour);
                    foreach (var view in gas.GetComponentsInChildren<PhotonView>(true))
                        UnityEngine.Object.DestroyImmediate(view);
                    // If the copy has no ParticleSystem on its root, it is thrown away and the
                    // plain puffs are used instead.
                    if (gas.GetComponent<ParticleSystem>() != null)
                    {
                        Setup(gas.GetComponent<ParticleSystem>());
                        _template = gas;
                        LanroRex.Log.LogInfo($"Death and Decay: using vanilla '{prefab.name}' gas");
                        return _template;
                    }
                    UnityEngine.Object.Destroy(gas);
                }
                LanroRex.Log.LogWarning("Death and Decay: vanilla Toxic Cloud gas not found, using plain puffs");
            }
            catch (Exception e)
            {
                LanroRex.Log.LogWarning($"Death and Decay: could not copy the vanilla gas ({e.Message}), using plain puffs");
            }
            _template = PlainGas(holder.transform);
            return _template;
        }

        /// <summary>
        /// The vanilla Toxic Cloud's gas effect, from its spawned objects: the
        /// card's hit effect, or what it adds to the projectile.
        /// </summary>
        private static GameObject VanillaGas()
        {
            var card = Resources.Load<GameObject>("0 cards/toxic cloud");
            var gun = card != null ? card.GetComponent<Gun>() : null;
            // A missing card or a card with no gun gives an empty loop, so the method returns
            // null.
            foreach (var spawn in gun != null ? gun.objectsToSpawn : new ObjectsToSpawn[0])
            {
                foreach (var source in new[] { spawn?.effect, spawn?.AddToProjectile })
                {
                    var spawner = source != null ? source.GetComponentInChildren<SpawnObjects>(true) : null;
                    var gas = spawner != null
                        ? spawner.objectToSpawn.FirstOrDefault(o => o != null && o.GetComponent<ParticleSystem>() != null)
                        : null;
                    if (gas != null)
                        return gas;
                }
            }
            return null;
        }

        /// <summary>
        /// Readies a particle system for hand-emitted puffs: looping, local,
        /// capped at 400, with emission, shape and colour-over-lifetime off.
        /// Materials that colour the particles by their own mode are copied
        /// with it off, and trails take the particle's colour.
        /// </summary>
        private static void Setup(ParticleSystem ps)
        {
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Local;
            main.stopAction = ParticleSystemStopAction.None;
            // At the top rate of 62 puffs/s, with lifetimes of at most 1.9s, about 118 puffs live
            // at once, well under 400.
            main.maxParticles = 400;

            var emission = ps.emission;
            // Emission and shape are off because every puff comes from Emit with its own position.
            // Colour over lifetime is off so the start tint holds.
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;
            var col = ps.colorOverLifetime;
            col.enabled = false;

            var renderer = ps.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                var materials = renderer.sharedMaterials;
                for (int m = 0; m < materials.Length; m++)
                {
                    if (materials[m] != null && materials[m].IsKeywordEnabled("_COLORCOLOR_ON"))
                    {
                        // The material is copied before the change, so the shared vanilla material
                        // is left as it was.
                        var material = new Material(materials[m]);
                        material.DisableKeyword("_COLORCOLOR_ON");
                        material.SetFloat("_ColorMode", 0f);
                        materials[m] = material;
                    }
                }
                // sharedMaterials returns a copy of the array, so the edited array has to be
                // assigned back.
                renderer.sharedMaterials = materials;
            }

            var trails = ps.trails;
            if (trails.enabled)
                trails.inheritParticleColor = true;
        }

        /// <summary>
        /// The mod's own plain puffs, used when the vanilla gas cannot be
        /// borrowed: round particles that swell and then shrink away, with the
        /// default sprite material.
        /// </summary>
        private static GameObject PlainGas(Transform holder)
        {
            var fx = new GameObject("Decay gas (plain)");
            fx.transform.SetParent(holder, false);
            var ps = fx.AddComponent<ParticleSystem>();
            // A newly added system may already be playing. It is stopped and cleared before it is
            // set up.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // A puff starts at 60% size, reaches full size at 30% of its life and shrinks to
            // nothing by the end.
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.6f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0f)));

            var probe = new GameObject("material probe");
            // The probe only supplies the default sprite material, which is copied below before
            // the probe is destroyed.
            var material = probe.AddComponent<SpriteRenderer>().sharedMaterial;
            fx.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(material)
            {
                mainTexture = Sprites.Circle.texture,
            };
            UnityEngine.Object.Destroy(probe);

            Setup(ps);
            return fx;
        }
    }

    /// <summary>
    /// The bullet-hit hook that grows the clouds.
    /// </summary>
    [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal static class DeathAndDecayHitPatch
    {
        private static void Postfix(ProjectileHit __instance, Vector2 hitPoint, Vector2 hitNormal, int viewID, int colliderID)
        {
            var owner = __instance.ownPlayer;
            if (owner == null || DeathAndDecay.Card == null || ChaosCard.Count(owner, DeathAndDecay.Card) == 0)
                return;
            // Hits with neither a view nor a collider make no cloud.
            if (viewID == -1 && colliderID == -1)
                return;

            // Only the bullet's owner places the cloud; the placement is sent
            // to everyone.
            var view = __instance.GetComponent<PhotonView>();
            // Without this check, every client running the hit would send its own placement,
            // making one cloud per client per hit.
            if (view == null || !view.IsMine)
                return;
            // Hits on players place the cloud right at the hit point; hits on
            // walls move it off the wall.
            var hitView = viewID != -1 ? PhotonNetwork.GetPhotonView(viewID) : null;
            bool onPlayer = hitView?.GetComponentInParent<Player>() != null;
            // A normal shorter than 0.1 counts as none, which leaves the cloud at the hit point.
            var normal = onPlayer || hitNormal.sqrMagnitude < 0.01f ? Vector2.zero : hitNormal;
            DecayCloud.Place(owner, hitPoint, normal);
        }
    }
}
