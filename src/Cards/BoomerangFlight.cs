/*
 * Flies a thrown boomerang on every client. RPCA_Throw builds the flight on each client and
 * registers it under an "owner:throw" key. On the thrower's client, Fly moves it: first out along
 * a steered heading with a brake near the end of its range, then back toward the thrower.
 * Positions are sent to other clients every SyncEvery seconds, and those clients smooth toward
 * them. RPCA_End finishes the flight on every client, either caught (the object is simply
 * destroyed) or broken (it shatters into pieces). Per-leg hit sets make sure each target is struck
 * at most once going out and once coming back.
 */
using System.Collections;
using System.Collections.Generic;
using LanroRex.Effects;
using TeltelinHazards.MapObjects;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    // A boomerang in the air. Created by RPC on every client, but the thrower is the authority
    // over how it moves.
    public class BoomerangFlight : MonoBehaviour
    {
        /// <summary>
        /// Used both as the sync interval in seconds and as the distance short of Range at which
        /// the out leg turns into the return leg.
        /// </summary>
        private const float SyncEvery = 0.05f;
        /// <summary>
        /// Entries are removed in OnDestroy only if the stored flight is this object, so a reused
        /// key is never dropped by an older flight.
        /// </summary>
        private static readonly Dictionary<string, BoomerangFlight> All = new Dictionary<string, BoomerangFlight>();

        private string _key;
        private Player _owner;
        private Vector2 _heading; // out-flight direction
        private Vector2 _pos;
        /// <summary>
        /// Latest position received through RPCA_At. Clients other than the thrower lerp _pos
        /// toward it instead of simulating.
        /// </summary>
        private Vector2 _netPos;
        private Vector2 _lastOwnerPos; // where the thrower was; where it goes back to
        private float _damage;
        private float _age;
        private float _backAge;
        private float _spin;
        private float _travelled; // along the out path, in units
        private float _sinceSync;
        private bool _back;
        private SpriteRenderer _sprite;
        /// <summary>
        /// There are separate out and back sets, so the same player or object can be hit once on
        /// each leg.
        /// </summary>
        private readonly HashSet<Player> _hitOut = new HashSet<Player>();
        private readonly HashSet<Player> _hitBack = new HashSet<Player>();
        private readonly HashSet<Object> _objectsOut = new HashSet<Object>();
        private readonly HashSet<Object> _objectsBack = new HashSet<Object>();

        /// <summary>
        /// Decides which client simulates the flight and damages objects.
        /// </summary>
        private bool Mine => _owner.data.view.IsMine;

        // ---- Network ---------------------------------------------------------

        [UnboundRPC]
        internal static void RPCA_Throw(int ownerId, int throwId, Vector2 from, Vector2 dir, float dps)
        {
            Player owner = PlayerManager.instance.players.Find(p => p.playerID == ownerId);
            // An unknown owner id creates nothing, so later RPCA_At and RPCA_End calls for this
            // key are ignored.
            if (owner == null) return;

            GameObject go = new GameObject($"Boomerang {ownerId}:{throwId}");
            BoomerangFlight flight = go.AddComponent<BoomerangFlight>();
            flight._key = $"{ownerId}:{throwId}";
            flight._owner = owner;
            flight._pos = flight._netPos = flight._lastOwnerPos = from;
            // A near-zero direction falls back to right, so the heading is always a unit vector.
            flight._heading = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector2.right;
            flight._damage = dps;

            Sprite sprite = CardArt.Sprite("boomerang");
            flight._sprite = Sprites.Create("Boomerang picture", sprite, from, 1f, Color.white, 45);
            // Scales the picture so its width equals Boomerang.Size. Without a sprite, Size is
            // used directly as the scale.
            flight._sprite.transform.localScale = Vector3.one * (sprite != null ? Boomerang.Size / sprite.bounds.size.x : Boomerang.Size);
            flight._sprite.transform.SetParent(go.transform, false);
            flight._sprite.transform.localPosition = Vector3.zero;
            go.transform.position = from;

            All[flight._key] = flight;
            Sounds.Play(Sounds.Slash, from, 1.3f, 0.5f);
        }

        [UnboundRPC]
        internal static void RPCA_At(string key, Vector2 at, bool back)
        {
            // A missing key, or an entry whose object Unity has already destroyed, is ignored.
            if (!All.TryGetValue(key, out BoomerangFlight flight) || flight == null) return;
            flight._netPos = at;
            flight._back = back;
        }

        [UnboundRPC]
        internal static void RPCA_End(string key, Vector2 at, bool broken)
        {
            if (!All.TryGetValue(key, out BoomerangFlight flight) || flight == null) return;
            // Only the thrower's client tells its BoomerangMono that the throw ended and whether
            // it broke.
            if (flight._owner != null && flight.Mine)
            {
                BoomerangMono mono = flight._owner.GetComponent<BoomerangMono>();
                if (mono != null) mono.Ended(broken);
            }
            if (broken) flight.Break(at);
            else Destroy(flight.gameObject);
        }

        internal static bool InAir(string key)
        {
            return All.TryGetValue(key, out BoomerangFlight f) && f != null;
        }

        internal static void ClearAll()
        {
            foreach (BoomerangFlight flight in new List<BoomerangFlight>(All.Values))
                if (flight != null) Destroy(flight.gameObject);
            // The registry is emptied at once, so the deferred OnDestroy calls find nothing left
            // to remove.
            All.Clear();
        }

        private void OnDestroy()
        {
            if (_key != null && All.TryGetValue(_key, out BoomerangFlight f) && f == this) All.Remove(_key);
        }

        // ---- Flight ----------------------------------------------------------

        private void Update()
        {
            if (_owner == null)
            {
                Destroy(gameObject);
                return;
            }

            float dt = Time.deltaTime;
            _age += dt;
            // Once the thrower dies, the return target stays where they last stood alive.
            if (!_owner.data.dead) _lastOwnerPos = _owner.transform.position;

            if (Mine)
            {
                // Returns before moving the sprite or testing hits, because RPCA_End has already
                // been sent.
                if (!Fly(dt)) return; // ended (Destroy was called)
            }
            else
            {
                // If no end message arrives, other clients drop the boomerang after 12 s, later
                // than the thrower's own 10 s limit.
                if (_age > 12f)
                {
                    Destroy(gameObject);
                    return;
                }
                // This exponential smoothing is frame-rate independent. At dt = 1/60 it closes
                // about 28% of the gap each frame.
                _pos = Vector2.Lerp(_pos, _netPos, 1f - Mathf.Exp(-20f * dt));
            }

            transform.position = _pos;
            _spin -= Boomerang.SpinSpeed * dt; // three turns a second, weapon-like
            _sprite.transform.rotation = Quaternion.Euler(0f, 0f, _spin);

            // Each client hurts only its own players; objects are hit by the thrower.
            HurtOwnPlayers();
            HitObjects();
        }

        // Thrower only. False means the flight ended.
        private bool Fly(float dt)
        {
            // The start of this frame's step, used for the wall linecast.
            Vector2 from = _pos;

            if (!_back)
            {
                // Turn towards where the thrower is, so every throw comes back.
                if (!_owner.data.dead)
                {
                    // The heading turns toward Steer's answer by at most TurnRate × dt radians per
                    // frame.
                    Vector2 want = BoomerangMono.Steer(_owner, _pos, _heading);
                    // A turn rate of 270 degrees a second is 1.5π rad a second. A max magnitude
                    // change of 0 keeps the length.
                    _heading = Vector3.RotateTowards(_heading, want, Boomerang.TurnRate * Mathf.Deg2Rad * dt, 0f);
                    _heading = _heading.sqrMagnitude > 0.0001f ? _heading.normalized : Vector2.right;
                }

                // Full speed out, then a steady brake over the last few units, never slower than 1.
                float remaining = Boomerang.Range - _travelled;
                // Within brakeZone the speed follows v² = 2·a·remaining with a = OutSpeed /
                // BrakeTime, a constant deceleration that would reach zero at Range. With 2 units
                // left: √(148.6 × 2) ≈ 17.2.
                const float brakeZone = Boomerang.OutSpeed * Boomerang.BrakeTime / 2f;
                // 2 × 26 / 0.35 is 26² / 4.55, so the speed is exactly 26 at the start of the brake
                // zone. With 1 unit left it is about 12.2.
                float speed = remaining >= brakeZone ? Boomerang.OutSpeed : Mathf.Sqrt(2f * Boomerang.OutSpeed / Boomerang.BrakeTime * remaining);
                // Clamping the step to remaining keeps the boomerang from passing Range. The floor
                // of 1 keeps it moving when the braking speed tends to zero.
                float step = Mathf.Min(Mathf.Max(speed, 1f) * dt, remaining);
                _pos += _heading * step;
                _travelled += step;
                // Turns around once less than 0.05 units remain, instead of waiting for the slow
                // tail of the brake.
                if (Boomerang.Range - _travelled < SyncEvery) _back = true;
            }
            else
            {
                // Accelerate like a bullet, but home on where the thrower was.
                _backAge += dt;
                // The return speed ramps linearly from 0 to BackSpeed over AccelTime, then holds.
                float speed = Boomerang.BackSpeed * Mathf.Clamp01(_backAge / Boomerang.AccelTime);
                Vector2 toOwner = _lastOwnerPos - _pos;
                float step = speed * dt;

                // Catching uses max(step, 0.6), so a long step at full speed cannot jump past the
                // thrower. A catch ends the flight unbroken.
                if (toOwner.magnitude <= Mathf.Max(step, 0.6f))
                {
                    NetworkingManager.RPC(typeof(BoomerangFlight), nameof(RPCA_End), _key, _pos, false);
                    return false;
                }
                _pos += toOwner.normalized * step;
            }

            // The 10 s limit and the wall check apply on both legs, and either one ends the flight
            // broken.
            if (_age > 10f || HitsWall(from, _pos))
            {
                NetworkingManager.RPC(typeof(BoomerangFlight), nameof(RPCA_End), _key, _pos, true);
                return false;
            }

            _sinceSync += dt;
            if (_sinceSync >= SyncEvery)
            {
                _sinceSync = 0f;
                // Sent to the others only, since the thrower holds the true position. _back lets
                // the others pick the matching hit sets.
                NetworkingManager.RPC_Others(typeof(BoomerangFlight), nameof(RPCA_At), _key, _pos, _back);
            }
            return true;
        }

        /// <summary>
        /// Linecasts this frame's step. Triggers, the background layer, players, projectiles and
        /// damagable objects are skipped, so only solid scenery counts as a wall.
        /// </summary>
        private static bool HitsWall(Vector2 from, Vector2 to)
        {
            // A step of almost no length never counts as hitting a wall.
            if ((to - from).sqrMagnitude < 1e-6f) return false;
            int background = LayerMask.NameToLayer("BackgroundObject");
            foreach (RaycastHit2D hit in Physics2D.LinecastAll(from, to))
            {
                Collider2D col = hit.collider;
                if (col == null || col.isTrigger) continue;
                if (col.gameObject.layer == background) continue;
                if (col.GetComponentInParent<Player>() != null) continue;
                if (col.GetComponentInParent<ProjectileHit>() != null) continue;
                if (col.GetComponentInParent<DamagableEvent>() != null) continue;
                return true;
            }
            return false;
        }

        // ---- Hits ------------------------------------------------------------

        private void HitObjects()
        {
            // The current leg picks both the set of objects already hit and the damage share.
            HashSet<Object> done = _back ? _objectsBack : _objectsOut;
            float multiplier = _back ? Boomerang.BackShare : Boomerang.OutShare;
            foreach (Collider2D col in Physics2D.OverlapCircleAll(_pos, Boomerang.HitRadius))
            {
                if (col == null || col.GetComponentInParent<Player>() != null) continue;

                PowderKegMono kegMono = col.GetComponentInParent<PowderKegMono>();
                if (kegMono != null)
                {
                    // A powder keg is detonated with the full _damage, not the leg share. This
                    // happens on whichever client sees the overlap, once per leg.
                    if (done.Add(kegMono)) kegMono.Detonate(_damage, _owner.playerID);
                    continue;
                }

                DamagableEvent damagable = col.GetComponentInParent<DamagableEvent>();
                if (damagable == null || damagable.dead) continue;
                // Only the thrower damages objects.
                if (!done.Add(damagable) || !Mine) continue;
                // Damage pushes from the boomerang toward the collider's centre. A zero vector
                // falls back to up.
                Vector2 dir = (Vector2)col.bounds.center - _pos;
                dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector2.up;
                damagable.TakeDamage(dir * _damage * multiplier, _pos, null, _owner, true, false);
            }
        }

        // Each client hurts only the players it owns. A player is hit at most once on the way out
        // and once on the way back.
        private void HurtOwnPlayers()
        {
            // The same per-leg set and share as in HitObjects, but applied to players.
            HashSet<Player> done = _back ? _hitBack : _hitOut;
            float multiplier = _back ? Boomerang.BackShare : Boomerang.OutShare;
            foreach (Player player in PlayerManager.instance.players)
            {
                // The thrower and their teammates are never hurt.
                if (player == null || player == _owner || player.teamID == _owner.teamID) continue;
                if (!player.data.view.IsMine || player.data.dead || !player.data.isPlaying) continue;
                if (done.Contains(player)) continue;

                // The hit radius is half the player's diameter plus Boomerang.HitRadius.
                float radius = PlayerOverlay.Diameter(player) / 2f + Boomerang.HitRadius;
                if (Vector2.Distance(player.transform.position, _pos) > radius) continue;
                // The player is recorded before the block test, so a blocked hit still uses up
                // that leg's hit on them.
                done.Add(player);
                if (player.data.block.IsBlocking()) continue;

                Vector2 dir = (Vector2)player.transform.position - _pos;
                dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector2.up;
                player.data.healthHandler.CallTakeDamage(dir * _damage * multiplier, _pos, null, _owner, true);
            }
        }

        // ---- Wall ------------------------------------------------------------

        private void Break(Vector2 at)
        {
            Smoke.Puff(at, 0.5f);
            Sounds.Play(Sounds.Punch, at, 1.4f, 0.5f);
            // Runs on the plugin instance because this object is destroyed on the next line. On
            // the return leg the pieces fly toward the thrower's last position.
            LanroRex.Instance.StartCoroutine(Pieces(at, _spin, _back ? (_lastOwnerPos - at).normalized : _heading));
            Destroy(gameObject);
        }

        // Two halves thrown the way it was going. Pure presentation: nothing networked.
        private static IEnumerator Pieces(Vector2 at, float spin, Vector2 dir)
        {
            Sprite sprite = CardArt.Sprite("boomerang");
            // The pieces are 60% of the flying boomerang's size.
            float scale = (sprite != null ? Boomerang.Size / sprite.bounds.size.x : Boomerang.Size) * 0.6f;
            SpriteRenderer a = Sprites.Create("Boomerang piece", sprite, at, 1f, Color.white, 45);
            SpriteRenderer b = Sprites.Create("Boomerang piece", sprite, at, 1f, Color.white, 45);
            a.transform.localScale = b.transform.localScale = Vector3.one * scale;

            // side is dir turned a quarter left. With dir = (1, 0), va = (-3.6, 6) and vb = (-3.6,
            // -6): both pieces go backward and split apart.
            Vector2 side = new Vector2(-dir.y, dir.x);
            Vector2 va = (-dir * 0.6f + side) * 6f;
            Vector2 vb = (-dir * 0.6f - side) * 6f;
            const float time = 0.5f;
            for (float f = 0f; f < time; f += Time.deltaTime)
            {
                if (a == null || b == null) yield break;
                float p = f / time;
                // A downward acceleration of 30 units/s² makes the halves fall.
                va += Vector2.down * 30f * Time.deltaTime;
                vb += Vector2.down * 30f * Time.deltaTime;
                a.transform.position += (Vector3)(va * Time.deltaTime);
                b.transform.position += (Vector3)(vb * Time.deltaTime);
                // The halves spin at 720°/s in opposite directions, with b turned half a turn from
                // a.
                a.transform.rotation = Quaternion.Euler(0f, 0f, spin + 720f * f);
                b.transform.rotation = Quaternion.Euler(0f, 0f, spin - 720f * f + 180f);
                // The alpha fades as 1 - p², for example 0.75 halfway through and 0 at the end.
                a.color = b.color = new Color(1f, 1f, 1f, 1f - p * p);
                yield return null;
            }
            if (a != null) Destroy(a.gameObject);
            if (b != null) Destroy(b.gameObject);
        }
    }
}
