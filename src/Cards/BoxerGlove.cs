using System.Collections;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnboundLib;

namespace LanroRex.Cards
{
    // Hides the projectile's own renderers and draws a glove sprite riding its head,
    // scaled with the trail, until the bullet reaches the gun's reach.
    public class BoxerGlove : MonoBehaviour
    {
        /// <summary>
        /// Glove height in world units at the base trail size, before the trail scale is applied.
        /// </summary>
        private const float Size = 1.1f;
        private const float FadeTime = 0.25f;
        // The glove grows with the trail's size relative to this radius.
        private const float BaseRadius = 0.34f;

        private MoveTransform _move;
        private RayCastTrail _trail;
        private bool _reachedEnd;
        private SpriteRenderer _glove;
        // Direction comes from consecutive positions, not MoveTransform.velocity.
        private Vector3 _last;
        private float _spriteSize = 1f;

        // Replaced in Start by the reach of the owner's gun.
        private float _reach = 6f;

        /// <summary>
        /// Owner and reach are read once, so reach changes after the shot don't affect a bullet
        /// already in flight.
        /// </summary>
        private void Start()
        {
            _move = GetComponent<MoveTransform>();
            _trail = GetComponent<RayCastTrail>();
            var ph = GetComponent<ProjectileHit>();
            _reach = Boxer.ReachOf(ph && ph.ownPlayer ? ph.ownPlayer.data.weaponHandler.gun : null);
            // Children are included, even inactive ones, so no part of the bullet's own look shows
            // under the glove.
            foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            var sprite = CardArt.Sprite("glove");
            _glove = Sprites.Create("Boxer glove", sprite, transform.position, 1f, Color.white, order: 60);
            _spriteSize = sprite != null ? sprite.bounds.size.y : 1f;
            _last = transform.position;
            Place();
        }

        private void Place()
        {
            // Example: trail size 0.68 gives scale 2 and a glove 2.2 units tall; large trails
            // clamp at 5, and a missing or zero trail uses 1.
            float scale = _trail && _trail.size > 0f
                ? Mathf.Clamp(_trail.size / BaseRadius, 0.6f, 5f)
                : 1f;
            _glove.transform.localScale = Vector3.one * Size * scale / _spriteSize;
            _glove.transform.position = transform.position;
        }

        private void LateUpdate()
        {
            if (_glove == null) return;
            Vector3 step = transform.position - _last;
            _last = transform.position;
            // Under 0.01 units of travel the heading is kept, so a stalled bullet doesn't snap to
            // angle 0.
            if (step.sqrMagnitude > 0.0001f)
            {
                float angle = Mathf.Atan2(step.y, step.x) * Mathf.Rad2Deg;
                _glove.transform.rotation = Quaternion.Euler(0f, 0f, angle);
                // Rotating past 90° turns the sprite upside down; flipping Y keeps the glove
                // upright when moving left.
                _glove.flipY = step.x < 0f;
            }
            Place();
            // The punch ends once the bullet has travelled the full reach.
            if (_move != null && _move.distanceTravelled >= _reach)
            {
                // Set before destroying or disabling, because both run Release, which reads this
                // to choose the fade.
                _reachedEnd = true;
                var pv = GetComponent<PhotonView>();
                // Only the owning client may network-destroy the bullet; elsewhere it is
                // deactivated.
                if (pv != null && pv.IsMine) PhotonNetwork.Destroy(gameObject);
                else gameObject.SetActive(false);
            }
        }

        private void OnDisable() { Release(); }
        private void OnDestroy() { Release(); }

        /// <summary>
        /// Runs from both OnDisable and OnDestroy; clearing _glove first makes the second call do
        /// nothing. The fade runs on the plugin object because this one is being disabled or
        /// destroyed, which would stop its own coroutines.
        /// </summary>
        private void Release()
        {
            if (_glove == null) return;
            var glove = _glove;
            _glove = null;
            // A glove that stopped before its full reach hit something, so it squashes.
            LanroRex.Instance.StartCoroutine(Fade(glove, !_reachedEnd));
        }

        private static IEnumerator Fade(SpriteRenderer glove, bool squash)
        {
            var scale = glove.transform.localScale;
            // Stops early if the glove is destroyed elsewhere.
            for (float t = 0f; t < FadeTime && glove != null; t += Time.deltaTime)
            {
                float k = t / FadeTime;
                glove.color = new Color(1f, 1f, 1f, 1f - k);
                // A hit squashes the punch forward and splays it.
                if (squash)
                {
                    // sin(kπ) goes 0 to 1 to 0, so halfway through X is 0.6× and Y 1.25×, back to
                    // the original shape at the end.
                    glove.transform.localScale = new Vector3(
                        scale.x * (1f - 0.4f * Mathf.Sin(k * Mathf.PI)),
                        scale.y * (1f + 0.25f * Mathf.Sin(k * Mathf.PI)),
                        1f);
                }
                yield return null;
            }
            if (glove != null) Object.Destroy(glove.gameObject);
        }
    }
}
