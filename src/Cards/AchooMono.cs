/*
 * Turns a block into a sneeze: the owning client measures its damage output and broadcasts one
 * RPC, and every peer that runs RPCA_Sneeze plays the effect, while each client applies hits only
 * to the players and bodies it controls. Hit players get an AchooSlamWatch that reports a wall
 * impact back through RPCA_Slam. Damage, pushes and the visual share one wall test, BehindWall for
 * line of sight and WallDistance for per-ray reach, both ignoring triggers, background-layer
 * colliders, players, projectiles and dynamic bodies. The visual is a 1.4-second coroutine that
 * builds its sprites and ring mesh up front and destroys them when it ends.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using TeltelinHazards.MapObjects;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    public class AchooMono : MonoBehaviour
    {
        private Player _player;

        /// <summary>
        /// Number of evenly spaced rays, one every 3 degrees, used for the reach table in Visual
        /// and the vertex pairs of the band mesh; ShapeBand's reach array must have exactly this
        /// many entries to match the triangles Band builds.
        /// </summary>
        internal const int Rays = 120;
        public static readonly Color Snot = new Color(0.6f, 0.85f, 0.2f);
        /// <summary>
        /// Shared by every band mesh and created on first use in Band; Sprites/Default draws the
        /// per-vertex colors that ShapeBand writes.
        /// </summary>
        private static Material _material;

        private void Start()
        {
            _player = GetComponent<Player>();
            // Pairs with OnDestroy, which removes the handler so a destroyed component is not
            // called on later blocks.
            _player.data.block.BlockAction += OnBlock;
        }

        private void OnDestroy()
        {
            // If Start never ran, _player is null and there is nothing to unsubscribe.
            if (_player != null) _player.data.block.BlockAction -= OnBlock;
        }

        private void OnBlock(BlockTrigger.BlockTriggerType trigger)
        {
            // Only the client that owns this player sends the RPC, so one block yields one sneeze
            // for all peers; a dead player does not sneeze.
            if (!_player.data.view.IsMine || _player.data.dead) return;

            var dps = PlayerDps.Estimate(_player);
            // Damage scales with the estimated DPS; the raw DPS is sent as well so each victim's
            // slam damage can be derived from it.
            var damage = dps * Achoo.DpsMultiplier;
            var center = (Vector2)_player.transform.position;
            LanroRex.Log.LogInfo($"Achoo: player {_player.playerID} sneezes, {damage:F0} damage (DPS {dps:F0})");
            // Pitch is rolled once here and sent, so every peer plays the sneeze at the same
            // pitch.
            var pitch = Random.Range(0.8f, 1.2f);
            NetworkingManager.RPC(typeof(AchooMono), nameof(RPCA_Sneeze),
                _player.playerID, center, damage, dps, pitch);
        }

        [UnboundRPC]
        private static void RPCA_Sneeze(int playerId, Vector2 center, float damage, float dps, float pitch)
        {
            // Runs on each peer that gets the RPC; if no player has the sent ID, nothing happens,
            // not even the visual.
            var owner = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            if (owner == null) return;

            LanroRex.Instance.StartCoroutine(Visual(owner, center));
            Sounds.Play(Sounds.Sneeze, center, pitch);

            foreach (var target in PlayerManager.instance.players)
            {
                if (target == owner || target.teamID == owner.teamID) continue;
                // Each client only hits players it owns, so damage, push and the slam watch are
                // applied once, by the victim's own client.
                if (target.data.dead || !target.data.view.IsMine) continue;

                var collider = target.GetComponent<Collider2D>();
                // Distance goes to the nearest point of the collider's bounds, so a player whose
                // body pokes into the radius is hit even with its center outside; without a
                // collider the transform position is used.
                var nearest = collider != null
                    ? (Vector2)collider.bounds.ClosestPoint(center)
                    : (Vector2)target.transform.position;
                if (Vector2.Distance(center, nearest) > Achoo.Radius) continue;
                // The target's own collider is passed so the victim does not block its own line of
                // sight.
                if (BehindWall(center, target.transform.position, collider)) continue;

                var direction = Away(center, target.transform.position);
                target.data.healthHandler.CallTakeDamage(direction * damage, center, null, owner);
                // The impulse is scaled by the mass field of playerVel, read by reflection, to
                // offset the victim's mass.
                target.data.healthHandler.CallTakeForce(direction * Achoo.BoundaryPush *
                    (float)Traverse.Create(target.data.playerVel).Field("mass").GetValue(),
                    ForceMode2D.Impulse, false, true, 0f);
                // The landing is watched on the victim's side.
                target.gameObject.GetOrAddComponent<AchooSlamWatch>().Arm(owner.playerID, dps * Achoo.SlamDpsMultiplier);
            }

            // BlowObjects and BlowBullets run on every peer; each decides for itself which objects
            // this client may change.
            BlowObjects(owner, center, damage, dps);
            BlowBullets(owner, center);
        }

        [UnboundRPC]
        internal static void RPCA_Slam(int playerId, Vector2 at)
        {
            var victim = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            // Every peer applies the stun and the splat effect; a missing or dead victim is
            // skipped.
            if (victim == null || victim.data.dead) return;

            victim.data.stunHandler.AddStun(Achoo.SlamStun);
            Sounds.Play(Sounds.Punch, at, 0.7f);
            LanroRex.Instance.StartCoroutine(Boxer.Bam(victim, at, Achoo.SlamStun, "SPLAT!", Snot));
        }

        private static void BlowObjects(Player owner, Vector2 center, float damage, float dps)
        {
            // A body or device with several colliders shows up once per collider in the overlap;
            // these sets keep it to one push and one hit.
            var pushed = new HashSet<Rigidbody2D>();
            var damaged = new HashSet<DamagableEvent>();
            foreach (var hit in Physics2D.OverlapCircleAll(center, Achoo.Radius))
            {
                var body = hit != null ? hit.attachedRigidbody : null;
                // Only dynamic bodies are pushed; players and bullets are left out here because
                // RPCA_Sneeze and BlowBullets handle them.
                if (body == null || body.bodyType != RigidbodyType2D.Dynamic) continue;
                if (hit.GetComponentInParent<Player>() != null) continue;
                if (hit.GetComponentInParent<ProjectileHit>() != null) continue;
                if (BehindWall(center, hit.bounds.center, hit)) continue;

                var direction = Away(center, hit.bounds.center);

                // Hazard devices take the blow, except powder kegs.
                var keg = hit.GetComponentInParent<PowderKegMono>() != null;
                var device = hit.GetComponentInParent<DamagableEvent>();
                // Device damage is dealt only on the sneezer's client, so it happens once in the
                // whole game; powder kegs and dead devices are skipped.
                if (!keg && device != null && !device.dead && owner.data.view.IsMine && damaged.Add(device))
                    device.TakeDamage(direction * damage, center, null, owner);

                if (!pushed.Add(body)) continue;
                var view = body.GetComponentInParent<PhotonView>();
                // A body whose PhotonView belongs to another client is left to that client; bodies
                // without a view are pushed on every peer.
                if (view != null && !view.IsMine) continue;
                // Multiplying by mass makes the impulse a speed change of ObjectSpeed whatever the
                // body weighs, plus a random spin either way.
                body.AddForce(direction * Achoo.ObjectSpeed * body.mass, ForceMode2D.Impulse);
                body.AddTorque(Random.Range(-1f, 1f) * Achoo.ObjectSpin * body.mass, ForceMode2D.Impulse);
            }
        }

        private static void BlowBullets(Player owner, Vector2 center)
        {
            // Scans every projectile in the scene instead of an overlap and changes only those
            // fired by other teams; bullets without an owner are skipped.
            foreach (var bullet in Object.FindObjectsOfType<ProjectileHit>())
            {
                if (bullet == null || bullet.ownPlayer == null) continue;
                if (bullet.ownPlayer.teamID == owner.teamID) continue;

                var move = bullet.GetComponent<MoveTransform>();
                var position = (Vector2)bullet.transform.position;
                if (move == null || Vector2.Distance(center, position) > Achoo.Radius) continue;
                if (BehindWall(center, position, null)) continue;

                var speed = ((Vector2)move.velocity).magnitude;
                var direction = Away(center, position);
                // The bullet keeps its speed but flies straight away from the sneeze, z left as
                // is: a bullet at offset (3, 4) moving at speed 10 gets velocity (6, 8).
                move.velocity = new Vector3(direction.x * speed, direction.y * speed,
                    move.velocity.z);
            }
        }

        private static Vector2 Away(Vector2 center, Vector2 target)
        {
            var offset = target - center;
            // A target within 0.01 units of the center gives no direction to normalize, so it
            // falls back to straight up.
            return offset.sqrMagnitude > 0.0001f ? offset.normalized : Vector2.up;
        }

        /// <summary>
        /// Returns true at the first segment hit that is solid, not on the background layer, not
        /// self, a player, a projectile or a dynamic body; triggers and movable props never block.
        /// </summary>
        internal static bool BehindWall(Vector2 from, Vector2 to, Collider2D self = null)
        {
            var background = LayerMask.NameToLayer("BackgroundObject");
            foreach (var hit in Physics2D.LinecastAll(from, to))
            {
                var collider = hit.collider;
                if (collider == null || collider == self || collider.isTrigger) continue;
                if (collider.gameObject.layer == background) continue;
                if (collider.GetComponentInParent<Player>() != null) continue;
                if (collider.GetComponentInParent<ProjectileHit>() != null) continue;
                if (collider.attachedRigidbody != null &&
                    collider.attachedRigidbody.bodyType == RigidbodyType2D.Dynamic) continue;
                return true;
            }
            return false;
        }

        private static IEnumerator Visual(Player owner, Vector2 center)
        {
            // Real wall distances: the boom wraps corners instead of clipping
            // through level geometry like any uniform-range effect.
            var reach = new float[Rays];
            for (var i = 0; i < Rays; i++)
                reach[i] = WallDistance(center, RayDirection(i), Achoo.Radius);

            var facing = owner != null ? (Vector2)owner.data.aimDirection : Vector2.right;
            // A missing or near-zero aim falls back to facing right.
            facing = facing.sqrMagnitude > 0.01f ? facing.normalized : Vector2.right;

            var text = WorldText.Create("Achoo text", Loc.T("ACHOO!"),
                center + Vector2.up * 2.5f,
                Achoo.Spray, 0.12f, 101, TextAnchor.MiddleCenter);

            var outline = Band("Achoo outline", center, 60);

            // Wind squiggles riding the burst outline.
            var squiggles = new List<(SpriteRenderer line, int ray, float start, float sway)>();
            for (var i = 0; i < 22; i++)
                squiggles.Add((Sprites.Create("Achoo wind", Sprites.Square, center, 1f,
                        new Color(1f, 1f, 1f, 0f), 58),
                    Random.Range(0, Rays), Random.Range(0f, 0.15f), Random.Range(-1f, 1f)));

            // Snot globs: forward cone, gravity, they splat where they land.
            var globs = new List<SnotGlob>();
            for (var i = 0; i < 9; i++)
            {
                // Each glob leaves within 35 degrees of the aim at 14 to 26 units per second,
                // starting 0.6 units ahead of the center.
                var direction = (Vector2)(Quaternion.Euler(0f, 0f, Random.Range(-35f, 35f)) * facing);
                var blob = Sprites.Create("Achoo snot", Sprites.Circle, center + facing * 0.6f, 1f,
                    Snot, 62);
                globs.Add(new SnotGlob(blob, direction * Random.Range(14f, 26f), Random.Range(0.25f, 0.5f)));
            }

            // A long strand of snot draining from the nose.
            var drip = Sprites.Create("Achoo drip", Sprites.Circle, center, 1f, Snot, 62);

            // Camera jerk in the sneeze direction.
            try { GamefeelManager.GameFeel(facing * 10f); } catch { }

            for (var t = 0f; t < 1.4f; t += Time.deltaTime)
            {
                var progress = Mathf.Clamp01(t / 0.45f);
                // Cubic ease-out over the first 0.45 seconds: at t = 0.225 progress is 0.5 and
                // eased is 1 - 0.5^3 = 0.875, so the ring is at 87.5% of Radius.
                var eased = 1f - Mathf.Pow(1f - progress, 3f);
                var color = Achoo.Spray;
                var body = owner != null ? (Vector2)owner.transform.position : center;
                // Body and nose follow the owner while the ring stays at the sneeze point; the
                // sign of the owner's x scale mirrors the nose and drip offsets.
                var lean = owner != null ? owner.transform.localScale.x : 1f;
                var nose = body + facing * 0.5f * lean;

                // The ring fades from 0.9 alpha as it grows and is fully clear from 0.45 seconds
                // on.
                ShapeBand(outline.mesh, reach, Achoo.Radius * eased, 0.3f,
                    new Color(color.r, color.g, color.b, t < 0.45f ? 0.9f * (1f - progress) : 0f));

                foreach (var (line, ray, start, sway) in squiggles)
                {
                    var life = Mathf.Clamp01((t - start) / 0.405f);
                    var outward = RayDirection(ray);
                    // Each squiggle runs out along its own ray for 0.405 seconds after its start
                    // delay and stops at that ray's wall distance.
                    var radius = Mathf.Min(reach[ray], Achoo.Radius * (1f - Mathf.Pow(1f - life, 2f)));
                    var wave = new Vector2(-outward.y, outward.x) * Mathf.Sin(life * 9f) * 0.3f * sway;
                    line.transform.position = center + outward * radius + wave;
                    line.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(outward.y, outward.x) * Mathf.Rad2Deg);
                    line.transform.localScale = new Vector3(Mathf.Lerp(0.5f, 2.2f, life), 0.07f, 1f);
                    // Alpha is a sine bump peaking at 0.6 halfway through its life, zero before
                    // the start and after the end.
                    line.color = new Color(1f, 1f, 1f, life > 0f && life < 1f ? 0.6f * Mathf.Sin(life * Mathf.PI) : 0f);
                }

                foreach (var glob in globs) glob.Step(Time.deltaTime, t, 1.4f);

                var spot = Mathf.Clamp01(t / 0.9f);
                // The drip stretches downward over 0.9 seconds, then fades over the next 0.4, gone
                // at 1.3 seconds.
                drip.transform.position = nose + Vector2.down * (0.15f + 0.6f * spot) * lean;
                drip.transform.localScale = new Vector3(0.22f, 0.25f + 0.9f * spot, 1f) * lean;
                drip.color = new Color(Snot.r, Snot.g, Snot.b, 0.9f * (1f - Mathf.Clamp01((t - 0.9f) / 0.4f)));

                text.transform.position = body + Vector2.up * (2.5f + progress);
                // The text pops while it rises one unit: scale peaks at 1.4 when progress is 1/6
                // and is back to 1 by progress 1/3.
                text.transform.localScale = Vector3.one * (1f + 0.4f * Mathf.Sin(
                    Mathf.Min(1f, progress * 3f) * Mathf.PI));
                if (t > 0.45f)
                {
                    var c = text.color;
                    // Fades over 0.4 seconds once the ring is done, fully gone at 0.85 seconds.
                    text.color = new Color(c.r, c.g, c.b, 1f - Mathf.Clamp01((t - 0.45f) / 0.4f));
                }
                yield return null;
            }
            // Every sprite and mesh object made above is destroyed once the 1.4-second loop ends.
            Object.Destroy(outline.gameObject);
            Object.Destroy(drip.gameObject);
            Object.Destroy(text.gameObject);
            foreach (var (line, _, _, _) in squiggles) Object.Destroy(line.gameObject);
            foreach (var glob in globs) Object.Destroy(glob.Sprite.gameObject);
        }

        internal static Vector2 RayDirection(int i)
        {
            // Ray i points at i * 3 degrees: ray 0 is right, ray 30 up, ray 60 left.
            var angle = i * 2f * Mathf.PI / Rays;
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }

        internal static float WallDistance(Vector2 from, Vector2 dir, float max)
        {
            var distance = max;
            var background = LayerMask.NameToLayer("BackgroundObject");
            foreach (var hit in Physics2D.RaycastAll(from, dir, max))
            {
                var collider = hit.collider;
                if (collider == null || collider.isTrigger) continue;
                if (collider.gameObject.layer == background) continue;
                if (collider.GetComponentInParent<Player>() != null) continue;
                if (collider.GetComponentInParent<ProjectileHit>() != null) continue;
                if (collider.attachedRigidbody != null &&
                    collider.attachedRigidbody.bodyType == RigidbodyType2D.Dynamic) continue;
                // Keeps the nearest blocking hit, not the first in the array; with none, the full
                // max is returned.
                distance = Mathf.Min(distance, hit.distance);
            }
            return distance;
        }

        private static MeshFilter Band(string name, Vector2 center, int sortingOrder)
        {
            var go = new GameObject(name);
            go.transform.position = center;
            var mesh = new Mesh();
            var vertices = new Vector3[Rays * 2];
            var colors = new Color[Rays * 2];
            // The arrays start zeroed for ShapeBand to fill each frame; vertices are set before
            // triangles so every index is in range.
            mesh.vertices = vertices;
            mesh.colors = colors;
            var triangles = new int[Rays * 6];
            for (var i = 0; i < Rays; i++)
            {
                var inner = i * 2;
                // Each ray owns an inner vertex at 2i and an outer one at 2i + 1, and two
                // triangles join it to the next ray; the modulo closes the ring, so ray 119 joins
                // ray 0.
                var outer = (i + 1) % Rays * 2;
                triangles[i * 6] = inner;
                triangles[i * 6 + 1] = inner + 1;
                triangles[i * 6 + 2] = outer + 1;
                triangles[i * 6 + 3] = inner;
                triangles[i * 6 + 4] = outer + 1;
                triangles[i * 6 + 5] = outer;
            }
            mesh.triangles = triangles;
            var filter = go.AddComponent<MeshFilter>();
            filter.mesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.material = _material ?? (_material = new Material(Shader.Find("Sprites/Default")));
            renderer.sortingOrder = sortingOrder;
            return filter;
        }

        private static void ShapeBand(Mesh mesh, float[] reach, float size, float width, Color color)
        {
            var vertices = new Vector3[reach.Length * 2];
            var colors = new Color[reach.Length * 2];
            for (var i = 0; i < reach.Length; i++)
            {
                var dir = RayDirection(i);
                // A ray that hit a wall draws nothing: the boom wraps corners.
                var open = reach[i] >= size - 0.01f;
                // The band is width thick inside size, clamped at zero: size 3 and width 0.3 give
                // an inner edge at 2.7 and outer at 3, local to the band object at the sneeze
                // center.
                vertices[i * 2] = dir * (open ? Mathf.Max(0f, size - width) : 0f);
                vertices[i * 2 + 1] = dir * (open ? size : 0f);
                colors[i * 2] = colors[i * 2 + 1] = open ? color : Color.clear;
            }
            mesh.vertices = vertices;
            mesh.colors = colors;
            mesh.RecalculateBounds();
        }

        // A snot glob: sails forward, drops, sticks where it lands.
        private class SnotGlob
        {
            /// <summary>
            /// Public so Visual can destroy the sprite when the effect ends.
            /// </summary>
            public readonly SpriteRenderer Sprite;
            private Vector2 _velocity;
            private readonly float _size;
            private bool _stuck;

            public SnotGlob(SpriteRenderer sprite, Vector2 velocity, float size)
            {
                Sprite = sprite;
                _velocity = velocity;
                _size = size;
                sprite.transform.localScale = Vector3.one * size;
            }

            public void Step(float dt, float t, float total)
            {
                var color = Sprite.color;
                Sprite.color = new Color(color.r, color.g, color.b,
                    0.95f * (1f - Mathf.Clamp01((t - total * 0.6f) / (total * 0.4f))));
                // A stuck glob only fades; with a zero step there is nothing to cast.
                if (_stuck || dt <= 0f) return;

                // Gravity of 40 units per second squared.
                _velocity += Vector2.down * 40f * dt;
                var from = (Vector2)Sprite.transform.position;
                var next = _velocity * dt;
                // The step is cast against walls before moving, so a fast glob cannot pass a thin
                // wall in one frame.
                var hit = WallDistance(from, next.normalized, next.magnitude);
                if (hit < next.magnitude)
                {
                    Sprite.transform.position = from + next.normalized * hit;
                    Sprite.transform.rotation = Quaternion.Euler(0f, 0f,
                        Mathf.Atan2(next.y, next.x) * Mathf.Rad2Deg + 90f);
                    // On contact the glob sits at the hit point, turned across its path, flattened
                    // to 1.8 times wide and half as tall, and never moves again.
                    Sprite.transform.localScale = new Vector3(_size * 1.8f, _size * 0.5f, 1f);
                    _stuck = true;
                    return;
                }
                Sprite.transform.position = from + next;
                Sprite.transform.rotation = Quaternion.Euler(0f, 0f,
                    Mathf.Atan2(_velocity.y, _velocity.x) * Mathf.Rad2Deg);
                // In flight it points along its velocity and stretches with speed: at 20 units per
                // second it is 1.6 times its size long.
                Sprite.transform.localScale = new Vector3(_size * (1f + _velocity.magnitude * 0.03f),
                    _size, 1f);
            }
        }
    }
}
