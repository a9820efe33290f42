/*
 * Gives a player a short dodge window with a cooldown and draws green effects while the window is
 * open. TryDodge takes the bullet being dodged and refuses only during cooldown. Otherwise it
 * opens or extends the window, restarts the cooldown from the window's new end, and can start a
 * ripple trail that follows the bullet. Each LateUpdate spots the window closing to call
 * OnWindowClosed, spawns afterimages and falling glyphs at fixed intervals while open, emits
 * ripples along tracked bullets, and ages and fades every spawned object. Subclasses tune Window,
 * Cooldown and Ripples and hook OnDodged and OnWindowClosed.
 */
using System;
using System.Collections.Generic;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;

namespace LanroRex.Cards
{
    public class ReflexesMono : MonoBehaviour
    {
        protected Player _player;
        /// <summary>
        /// Earliest time a new window may open; always the window's end plus Cooldown.
        /// </summary>
        private float _readyAt;
        private float _windowUntil;

        protected virtual float Window => Reflexes.Window;
        protected virtual float Cooldown => Reflexes.Cooldown;
        protected virtual bool Ripples => true;

        private const string Glyphs = "0123456789ABCDEFXZ<>=+*";
        private const float GhostEvery = 0.045f;
        private const float GhostLife = 0.35f;
        private const float GlyphEvery = 0.035f;
        private const float GlyphLife = 0.6f;
        private const float RippleEvery = 0.04f;
        private const float RippleLife = 0.35f;
        private const float RippleFor = 0.3f;

        /// <summary>
        /// Last frame's Open value, kept to detect the frame on which the window closes.
        /// </summary>
        private bool _wasOpen;
        private float _nextGhost;
        private float _nextGlyph;
        /// <summary>
        /// Tuples are values, so each effect list is updated by writing the changed tuple back at
        /// its index.
        /// </summary>
        private readonly List<(SpriteRenderer sr, float age)> _ghosts = new List<(SpriteRenderer, float)>();
        private readonly List<(TextMesh tm, float speed, float age)> _glyphs = new List<(TextMesh, float, float)>();
        private readonly List<(SpriteRenderer sr, float age, float size)> _ripples = new List<(SpriteRenderer, float, float)>();
        private readonly List<(Transform t, float until, float nextAt)> _trails = new List<(Transform, float, float)>();

        protected virtual void OnDodged(ProjectileHit bullet)
        {
        }

        protected virtual void OnWindowClosed()
        {
        }

        /// <summary>
        /// Death or a missing player closes the window before its time, which still fires
        /// OnWindowClosed on the next LateUpdate.
        /// </summary>
        private bool Open => Time.time < _windowUntil && _player != null && !_player.data.dead;

        private void Start()
        {
            _player = GetComponent<Player>();
        }

        internal bool TryDodge(ProjectileHit bullet)
        {
            var now = Time.time;
            // With a 0.5 s window and a 2 s cooldown, a dodge at 10 opens until 10.5 and arms at
            // 12.5. A bullet at 11 is refused. One at 10.3, still inside the window, succeeds and
            // pushes both times on to 10.8 and 12.8.
            if (now >= _windowUntil && now < _readyAt)
                return false;
            // Only a freshly opened window resets the spawn timers, so its first afterimage and
            // glyph come on the next LateUpdate. An extended window keeps its rhythm.
            if (now >= _windowUntil)
                _nextGhost = _nextGlyph = now;
            _windowUntil = now + Window;
            _readyAt = _windowUntil + Cooldown;
            if (Ripples)
                _trails.Add((bullet.transform, now + RippleFor, now));
            OnDodged(bullet);
            return true;
        }

        /// <summary>
        /// Zeroing both ends the cooldown and closes an open window. The next LateUpdate then still
        /// reports the close through OnWindowClosed.
        /// </summary>
        internal virtual void Rearm()
        {
            _readyAt = 0f;
            _windowUntil = 0f;
        }

        private void LateUpdate()
        {
            var now = Time.time;
            var open = Open;
            if (_wasOpen && !open)
                OnWindowClosed();
            _wasOpen = open;

            if (open)
            {
                if (now >= _nextGhost)
                {
                    _nextGhost = now + GhostEvery;
                    Snapshot();
                }
                if (now >= _nextGlyph)
                {
                    _nextGlyph = now + GlyphEvery;
                    RainGlyph();
                }
            }
            // Trails and fading run whether or not the window is open, so effects spawned late
            // finish their life.
            UpdateTrails(now);
            Animate();
        }

        private static readonly Color Green = new Color(0.25f, 1.0f, 0.45f);

        private void Snapshot()
        {
            // Each visible sprite in the player's hierarchy is copied to a free-standing object at
            // its world pose. lossyScale becomes the copy's local scale, and sorting five lower
            // draws it behind its source.
            foreach (var src in GetComponentsInChildren<SpriteRenderer>())
            {
                if (!src.enabled || src.sprite == null || !src.gameObject.activeInHierarchy)
                    continue;
                var go = new GameObject("Reflexes afterimage");
                var sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = src.sprite;
                sr.flipX = src.flipX;
                sr.flipY = src.flipY;
                sr.sortingLayerID = src.sortingLayerID;
                sr.sortingOrder = src.sortingOrder - 5;
                go.transform.SetPositionAndRotation(src.transform.position, src.transform.rotation);
                go.transform.localScale = src.transform.lossyScale;
                sr.color = new Color(Green.r, Green.g, Green.b, 0.45f);
                _ghosts.Add((sr, 0f));
            }
        }

        private void RainGlyph()
        {
            // With a scale of 4, glyphs appear up to 8.8 units to each side and 2 to 10 above the
            // player. The text size is 0.05 × √4 = 0.1, and each glyph falls at a random 4–8 units
            // per second.
            var scale = transform.localScale.x;
            var pos = transform.position + new Vector3(UnityEngine.Random.Range(-2.2f, 2.2f) * scale, UnityEngine.Random.Range(0.5f, 2.5f) * scale, 0f);
            var tm = WorldText.Create("Reflexes code", Glyphs[UnityEngine.Random.Range(0, Glyphs.Length)].ToString(), pos, Green, 0.05f * Mathf.Sqrt(scale), 95, TextAnchor.MiddleCenter);
            _glyphs.Add((tm, UnityEngine.Random.Range(4f, 8f), 0f));
        }

        private void UpdateTrails(float now)
        {
            // Trails are walked backwards so RemoveAt skips none. A trail ends once its bullet is
            // destroyed or after RippleFor.
            for (var i = _trails.Count - 1; i >= 0; i--)
            {
                var (t, until, nextAt) = _trails[i];
                if (t == null || now >= until)
                {
                    _trails.RemoveAt(i);
                    continue;
                }
                if (now >= nextAt)
                {
                    // Ripples are at least 0.4 wide, so a bullet of lossyScale 0.3 gives 0.4, not
                    // 0.24. The rotation keeps the ring facing the camera axis with its up along
                    // the bullet's forward.
                    var size = Mathf.Max(0.4f, t.lossyScale.x * 0.8f);
                    var sr = Sprites.Create("Reflexes ripple", Sprites.Ring, t.position, size, Green, 94);
                    sr.transform.rotation = Quaternion.LookRotation(Vector3.forward, t.forward);
                    _ripples.Add((sr, 0f, size));
                    // The next ripple comes 0.04 s later, and at most one per frame, so a 0.3 s
                    // trail leaves about eight.
                    _trails[i] = (t, until, now + RippleEvery);
                }
            }
        }

        /// <summary>
        /// Afterimages fade with the square of remaining life: at half life the alpha is 0.45 ×
        /// 0.25 ≈ 0.11. Glyphs turn from pale to green over the first quarter of their life and
        /// fade as 1 − f². Ripples grow from size to three times it, stay 0.35 as tall as wide, and
        /// fade linearly from 0.6.
        /// </summary>
        private void Animate()
        {
            var dt = Time.deltaTime;
            for (var i = _ghosts.Count - 1; i >= 0; i--)
            {
                var (sr, age) = _ghosts[i];
                age += dt;
                // The null test also drops effects already destroyed elsewhere, without a second
                // Destroy.
                if (sr == null || age >= GhostLife)
                {
                    if (sr != null)
                        Destroy(sr.gameObject);
                    _ghosts.RemoveAt(i);
                    continue;
                }
                var f = age / GhostLife;
                sr.color = new Color(Green.r, Green.g, Green.b, 0.45f * (1f - f) * (1f - f));
                _ghosts[i] = (sr, age);
            }
            for (var i = _glyphs.Count - 1; i >= 0; i--)
            {
                var (tm, speed, age) = _glyphs[i];
                age += dt;
                if (tm == null || age >= GlyphLife)
                {
                    if (tm != null)
                        Destroy(tm.gameObject);
                    _glyphs.RemoveAt(i);
                    continue;
                }
                var f = age / GlyphLife;
                tm.transform.position += Vector3.down * speed * dt;
                var c = Color.Lerp(new Color(0.8f, 1f, 0.85f), Green, Mathf.Clamp01(f * 4f));
                c.a = 1f - f * f;
                tm.color = c;
                _glyphs[i] = (tm, speed, age);
            }
            for (var i = _ripples.Count - 1; i >= 0; i--)
            {
                var (sr, age, size) = _ripples[i];
                age += dt;
                if (sr == null || age >= RippleLife)
                {
                    if (sr != null)
                        Destroy(sr.gameObject);
                    _ripples.RemoveAt(i);
                    continue;
                }
                var f = age / RippleLife;
                sr.transform.localScale = new Vector3(size * (1f + 2f * f), size * 0.35f * (1f + 2f * f), 1f);
                sr.color = new Color(0.75f, 1f, 0.8f, 0.6f * (1f - f));
                _ripples[i] = (sr, age, size);
            }
        }

        /// <summary>
        /// Only spawned effect objects are destroyed. Trails hold the bullets' own transforms and
        /// are left alone.
        /// </summary>
        protected virtual void OnDestroy()
        {
            foreach (var (sr, _) in _ghosts)
                if (sr != null)
                    Destroy(sr.gameObject);
            foreach (var (tm, _, _) in _glyphs)
                if (tm != null)
                    Destroy(tm.gameObject);
            foreach (var (sr, _, _) in _ripples)
                if (sr != null)
                    Destroy(sr.gameObject);
        }
    }
}
