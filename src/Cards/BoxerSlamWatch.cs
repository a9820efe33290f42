using Photon.Pun;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;

namespace LanroRex.Cards
{
    // A slam on a wall stops the player dead in the same frame, so it is detected by
    // casting ahead along the player's current motion instead.
    public class BoxerSlamWatch : MonoBehaviour
    {
        private Player _player;
        private float _until;
        private Vector3 _last;

        /// <summary>
        /// Each hit restarts the 0.6 s window and resets _last, so the first speed isn't measured
        /// from a stale position.
        /// </summary>
        internal void Arm()
        {
            _player = GetComponent<Player>();
            _until = Time.time + Boxer.SlamWindow;
            _last = transform.position;
        }

        private void Update()
        {
            // Only the machine owning the victim checks, so one slam sends one RPC.
            if (_player == null || Time.time > _until || !_player.data.view.IsMine || _player.data.dead) return;
            // Speed from the position change this frame.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            var v = (Vector2)(transform.position - _last) / dt;
            _last = transform.position;
            float speed = v.magnitude;
            if (speed < Boxer.SlamSpeed) return;  // below a dash

            var col = GetComponent<CircleCollider2D>();
            float radius = col != null ? col.radius * transform.lossyScale.x : 0.5f * transform.localScale.x;
            Vector2 dir = v / speed;
            // Casts 1.5 frames of travel plus 0.1, so a wall reached before the next frame is
            // found now.
            foreach (var hit in Physics2D.CircleCastAll(transform.position, radius * 0.8f,
                dir, speed * dt * 1.5f + 0.1f))
            {
                // A surface counts only when its normal faces within 60° of the motion (dot ≤
                // -0.5).
                var wall = hit.collider;
                if (wall == null || wall.isTrigger) continue;
                if (wall.GetComponentInParent<Player>() != null) continue;
                if (wall.GetComponentInParent<ProjectileHit>() != null) continue;
                // Already touching: sliding along a surface is not a slam.
                if (hit.distance <= 1e-4f) continue;
                // Only a head-on impact counts, not a graze.
                if (Vector2.Dot(hit.normal, dir) > -0.5f) continue;

                // Closing the window allows at most one slam per hit.
                _until = 0f;
                NetworkingManager.RPC(typeof(Boxer), "RPCA_Slam",
                    _player.playerID, (Vector2)hit.point);
                return;
            }
        }
    }
}
