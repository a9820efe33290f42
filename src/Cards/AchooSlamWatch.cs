using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    // Rides on every push victim; when the fling ends in a wall, the
    // victim slams for a share of the blast. CircleCast catches it within
    // a frame at fling speeds and reports the wall's own normal.
    public class AchooSlamWatch : MonoBehaviour
    {
        private Player _player;
        private float _damage;
        private float _until;
        private Vector3 _last;
        private int _attackerId = -1;

        internal void Arm(int attackerId, float damage)
        {
            _player = GetComponent<Player>();
            _attackerId = attackerId;
            _damage = damage;
            // Each new sneeze re-arms the watch for 0.6 s.
            _until = Time.time + 0.6f;
            _last = transform.position;
        }

        private void Update()
        {
            if (_player == null || Time.time > _until ||
                !_player.data.view.IsMine || _player.data.dead)
            {
                // Keeps the last position current while disarmed, so the first armed frame does
                // not read an old position as speed.
                _last = transform.position;
                return;
            }

            var dt = Mathf.Max(Time.deltaTime, 0.0001f);
            // Speed comes from the change in position, not from a rigidbody.
            var velocity = (Vector2)((transform.position - _last) / dt);
            _last = transform.position;
            var speed = velocity.magnitude;
            // Below 15 units per second it is not a fling.
            if (speed < 15f) return;

            var collider = GetComponent<CircleCollider2D>();
            var radius = collider != null
                ? collider.radius * transform.lossyScale.x
                : 0.5f * transform.localScale.x;
            var direction = velocity / speed;
            // Looks ahead 1.5 frames plus 0.1. At speed 30 and a 0.016 s frame, that is 0.82
            // units.
            foreach (var hit in Physics2D.CircleCastAll((Vector2)transform.position, radius * 0.8f,
                     direction, speed * dt * 1.5f + 0.1f))
            {
                var wall = hit.collider;
                if (wall == null || wall.isTrigger) continue;
                if (wall.GetComponentInParent<Player>() != null) continue;
                if (wall.GetComponentInParent<ProjectileHit>() != null) continue;
                // A zero-distance hit means the cast started inside the collider.
                if (hit.distance <= 0.0001f) continue;
                // Only a head-on impact counts as a slam; a glancing scrape
                // along a surface does not stun.
                if (Vector2.Dot(hit.normal, direction) > -0.5f) continue;

                // Disarms, so one fling slams only once.
                _until = 0f;
                var attacker = PlayerManager.instance.players.Find(p => p.playerID == _attackerId);
                _player.data.healthHandler.CallTakeDamage(-hit.normal * _damage, hit.point, null, attacker);
                // Every peer reacts: stun belongs to the victim.
                NetworkingManager.RPC(typeof(AchooMono), nameof(AchooMono.RPCA_Slam),
                    _player.playerID, (Vector2)hit.point);
                return;
            }
        }
    }
}
