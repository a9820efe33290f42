/*
 * On the owning client, a block outside the cooldown arms a timed window and doubles the player's
 * gravity. The next change from airborne to grounded inside that window measures the fall from the
 * highest point reached. That fall sets the quake's radius and damage, which go out as an RPC.
 * Every client then runs RPCA_Quake: it shakes nearby non-player objects, plays a ring, sound and
 * screen shake, and damages and knocks up the players it owns, weaker with distance. Disarm undoes
 * the gravity change and is called on landing, death, window expiry and destroy.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnboundLib.GameModes;
using UnityEngine;

namespace LanroRex.Cards
{
    // After the player blocks, the next landing anywhere on the map shakes the ground.
    public class EarthquakeMono : MonoBehaviour
    {
        private const float Cooldown = Earthquake.Cooldown;
        private const float ArmTime = Earthquake.Window;   // time after a block in which the next landing counts

        private Player _player;
        private float _armedUntil = -1f;
        private float _readyAt;
        private float _gravityAdded;
        private float _highestY;
        private bool _wasGrounded = true;

        /// <summary>
        /// _armedUntil is -1 while disarmed, and Time.time is never below that, so -1 reads as not
        /// armed.
        /// </summary>
        private bool Armed => Time.time < _armedUntil;

        private void Start()
        {
            _player = GetComponent<Player>();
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
            // Only the client that owns this player detects blocks and landings, so the quake is
            // broadcast once.
            if (!_player.data.view.IsMine || Time.time < _readyAt)
            {
                return;
            }
            _readyAt = Time.time + Cooldown;
            _armedUntil = Time.time + ArmTime;
            // The fall is measured from the block position or higher, not from any peak reached
            // before the block.
            _highestY = _player.transform.position.y;
            // The guard stops a second block inside the window from adding gravity again. Because
            // Disarm subtracts exactly _gravityAdded, other changes to gravityForce made in
            // between are kept.
            if (_gravityAdded == 0f)
            {
                // The added amount equals the current gravityForce, so gravity doubles while
                // armed. For example, 20 becomes 40, and Disarm takes 20 back off.
                _gravityAdded = _player.data.GetComponent<Gravity>().gravityForce * 1f;
                _player.data.GetComponent<Gravity>().gravityForce += _gravityAdded;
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
            if (!Armed)
            {
                if (_gravityAdded != 0f)
                {
                    Disarm();
                }
                // Grounded state is tracked even while disarmed. A block made while standing then
                // needs a real take-off and landing to trigger, and standing still does not count.
                _wasGrounded = grounded;
                return;
            }
            // Dying while armed cancels the quake and restores gravity.
            if (_player.data.dead)
            {
                Disarm();
                return;
            }
            float y = _player.transform.position.y;
            if (!grounded)
            {
                // While airborne, keep the peak height. On landing, the fall is that peak minus
                // the landing height, never negative.
                _highestY = Mathf.Max(_highestY, y);
            }
            else if (!_wasGrounded)
            {
                // just landed after blocking: Earthquake
                float fall = Mathf.Max(0f, _highestY - y);
                // The radius grows linearly with the fall and is clamped. A zero fall gives
                // MinRadius, and each unit of fall adds RadiusPerFallUnit until MaxRadius is
                // reached.
                float radius = Mathf.Clamp(Earthquake.MinRadius + fall * Earthquake.RadiusPerFallUnit, Earthquake.MinRadius, Earthquake.MaxRadius);
                float dps = PlayerDps.Estimate(_player);
                // Damage is the player's estimated DPS times DpsMultiplier times the number of
                // Earthquake copies, so two copies double it.
                float damage = dps * Earthquake.DpsMultiplier * ChaosCard.Count(_player, Earthquake.Card);
                Vector2 center = _player.transform.position;
                LanroRex.Log.LogInfo($"Earthquake by player {_player.playerID}: fall {fall:F1}, radius {radius:F1}, damage {damage:F0}, DPS {dps:F0}");
                // The owner's client computes every value and sends them, so all clients use the
                // same center, radius and damage.
                NetworkingManager.RPC(typeof(EarthquakeMono), nameof(RPCA_Quake), _player.playerID, center, damage, radius, dps);
                Disarm();
            }
            if (grounded)
            {
                // While standing, the peak follows the ground height, so a later jump measures its
                // fall from where it took off.
                _highestY = y;
            }
            _wasGrounded = grounded;
        }

        // Runs on every client; each client applies the hits for what it owns.
        [UnboundRPC]
        private static void RPCA_Quake(int playerId, Vector2 center, float damage, float radius, float dps)
        {
            // Fling nearby ground grids and physics objects.
            ShakeObjects(PlayerManager.instance.players.Find(p => p.playerID == playerId), center, damage, radius, dps);

            Player owner = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            LanroRex.Instance.StartCoroutine(Shockwave(center, radius));
            // t is the radius's position between MinRadius and MaxRadius, from 0 to 1. Larger
            // quakes play the sound at a lower pitch, from 1.1 down to 0.9.
            float t = Mathf.InverseLerp(Earthquake.MinRadius, Earthquake.MaxRadius, radius);
            Sounds.Play(Sounds.Earthquake, center, Mathf.Lerp(1.1f, 0.9f, t), 1f);
            foreach (Player p in PlayerManager.instance.players)
            {
                // Each client hurts only the players whose view it owns, so each hit is applied
                // once across the network. The quake's owner and dead players are skipped.
                if (p == owner || p.data.dead || !p.data.view.IsMine)
                {
                    continue;
                }
                float dist = Vector2.Distance(p.transform.position, center);
                if (dist > radius)
                {
                    continue;
                }
                // Falloff runs from 1 at the center to 0.5 at the edge. A player at half the
                // radius gets 0.75 of the damage and knock-up.
                float f = Mathf.Lerp(1f, 0.5f, dist / radius);
                p.data.healthHandler.CallTakeDamage(Vector2.up * damage * f, center, null, owner, true);
                // The upward impulse uses the same falloff and is multiplied by 100 on top of
                // KnockUpSpeed.
                p.data.healthHandler.CallTakeForce(Vector2.up * Earthquake.KnockUpSpeed * f * 100f, ForceMode2D.Impulse, false, true, 0f);
            }
        }

        private static void ShakeObjects(Player owner, Vector2 center, float damage, float radius, float dps)
        {
            // Push force scales linearly with DPS and is capped. At a DPS of 140 it is twice
            // ObjectForce, unless that exceeds MaxObjectForce.
            float force = Mathf.Min(Earthquake.ObjectForce * dps / 70f, Earthquake.MaxObjectForce);   // scales with power, capped
            // An object with several colliders in range is pushed or damaged only once, because
            // the sets reject repeats.
            HashSet<NetworkPhysicsObject> pushed = new HashSet<NetworkPhysicsObject>();
            HashSet<DamagableEvent> struck = new HashSet<DamagableEvent>();
            foreach (Collider2D col in Physics2D.OverlapCircleAll(center, radius))
            {
                // Colliders anywhere under a Player are skipped, so players only take the
                // distance-based hit in RPCA_Quake.
                if (col == null || col.GetComponentInParent<Player>() != null)
                {
                    continue;   // players are handled in RPCA_Quake
                }
                Vector2 toObject = (Vector2)col.transform.position - center;
                // The direction points away from the center and is tilted upward. For an object
                // exactly at the center, the zero vector normalizes to zero and the push is
                // straight up.
                Vector2 dir = (toObject.normalized + Vector2.up).normalized;
                // Strength uses the nearest point of the collider's bounds rather than its pivot.
                // A large object touching the center gets full strength, dropping to 0 at the
                // radius.
                float f = Mathf.Clamp01(1f - Vector2.Distance(center, col.bounds.ClosestPoint(center)) / radius);
                DamagableEvent ground = col.GetComponentInParent<DamagableEvent>();
                // Ground damage is dealt only on the quake owner's client, so it happens once. It
                // ranges from 50% of the damage at the edge to 100% at contact.
                if (ground != null && !ground.dead && owner != null && owner.data.view.IsMine && struck.Add(ground))
                {
                    ground.TakeDamage(dir * damage * Mathf.Lerp(0.5f, 1f, f), center, null, owner, true, false);
                }
                NetworkPhysicsObject obj = col.GetComponentInParent<NetworkPhysicsObject>();
                // Objects are pushed only by the client that owns their photon view.
                if (obj != null && obj.photonView != null && obj.photonView.IsMine && pushed.Add(obj))
                {
                    obj.BulletPush(dir * force * f, Vector2.zero, null);
                }
            }
        }

        /// <summary>
        /// Over 0.35 s the ring grows from scale 1 to a diameter of twice the radius, using
        /// square-root easing that expands fast and then slows, while it fades out. After that it
        /// is destroyed and a screen shake runs, sized by the radius and ranging from 4 at zero
        /// radius to 12 at MaxRadius.
        /// </summary>
        private static IEnumerator Shockwave(Vector2 center, float radius)
        {
            SpriteRenderer ring = Sprites.Create("Earthquake shockwave", Sprites.Ring, center, 0.1f, new Color(0.65f, 0.45f, 0.2f, 0.9f), 10);
            for (float t = 0f; t < 0.35f; t += Time.deltaTime)
            {
                float f = t / 0.35f;
                ring.transform.localScale = Vector3.one * Mathf.Lerp(1f, radius * 2f, Mathf.Sqrt(f));
                ring.color = new Color(0.65f, 0.45f, 0.2f, 0.9f * (1f - f));
                yield return null;
            }
            Destroy(ring.gameObject);
            try
            {
                GamefeelManager.GameFeel(Vector2.up * Mathf.Lerp(4f, 12f, radius / Earthquake.MaxRadius));
            }
            catch { }
        }
    }
}
