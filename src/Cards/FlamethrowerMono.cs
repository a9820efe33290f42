using System.Collections.Generic;
using UnityEngine;

namespace LanroRex.Cards
{
    // The Flamethrower on a player: each bullet is a hidden tick that carries the hit. While ticks keep coming, a jet
    // of flame puffs is drawn from the barrel and a looping sound plays.
    public class FlamethrowerMono : UnityEngine.MonoBehaviour
    {
        private Player _player;
        private Gun _gun;
        private float _emit;
        private AudioSource _loop;
        private readonly FlameJet _jet = new FlameJet();
        // The latest tick's hit and trail, which set the jet's width.
        private ProjectileHit _tickHit;
        private RayCastTrail _tickTrail;
        private float _halfWidth = 0.5f;
        private float _lastTick = -1f;
        private float _lastAmmo = -1f;
        private float _flamingUntil = -1f;

        // Sampled every frame rather than once in OnBullet: effects may change the tick after it is mounted.
        private float HalfWidth()
        {
            // Until a tick is mounted, the last width is kept (0.5 at start). Damage is floored at
            // zero so Pow never gets a negative base. For example, damage 55 gives 55^0.85/400 ≈
            // 0.075, plus 0.3 and the trail's extra size.
            if (_tickHit != null && _tickTrail != null)
                _halfWidth = Mathf.Clamp(Mathf.Pow(Mathf.Max(0f, _tickHit.damage), 0.85f) / 400f, 0f, 100f)
                    + 0.3f + _tickTrail.extraSize;
            return _halfWidth;
        }

        private void Start()
        {
            _player = GetComponent<Player>();
            _gun = _player.data.weaponHandler.gun;
        }

        /// <summary>
        /// Each tick pushes _flamingUntil 0.23 s ahead and ticks come at most every 0.1 s, so the
        /// flame holds between ticks and stops about 0.23 s after the last one.
        /// </summary>
        private bool Flaming => Time.time < _flamingUntil && _player != null && !_player.data.dead;

        private void Update()
        {
            if (Flaming && _gun != null)
            {
                // A gun without a shoot position emits from its own transform. A forward that
                // points almost along z falls back to the right, so normalising never divides by
                // zero.
                var pivot = _gun.shootPosition != null ? _gun.shootPosition : _gun.transform;
                // The weapon's forward.
                var dir = ((Vector2)pivot.forward).sqrMagnitude <= 0.0001f ? Vector2.right : ((Vector2)pivot.forward).normalized;
                // The fraction carries between frames, so the puff rate does not depend on frame
                // rate: 60 fps gives one puff a frame, 30 fps gives two.
                _emit += Time.deltaTime * FlameJet.PerSecond;
                while (_emit >= 1f)
                {
                    _emit -= 1f;
                    _jet.Emit(pivot.position, dir, Flamethrower.RangeOf(_gun), HalfWidth());
                }
                // The loop is started once per flaming spell at a slightly varied pitch, then
                // moved with the player every frame.
                if (_loop == null)
                    _loop = Sounds.PlayLoop(Sounds.Flamethrower, _player.transform.position, UnityEngine.Random.Range(0.95f, 1.05f), 0.8f);
                if (_loop != null)
                    _loop.transform.position = _player.transform.position;
            }
            else
            {
                // Clearing the remainder keeps a leftover fraction from emitting a puff as soon as
                // flaming resumes.
                _emit = 0f;
                StopSound();
            }
            // This runs even when not flaming, so puffs already out finish their flight and fade.
            _jet.Step(Time.deltaTime);
        }

        private void StopSound()
        {
            if (_loop != null)
            {
                Destroy(_loop.gameObject);
                _loop = null;
            }
        }

        private void OnDisable() => StopSound();

        private void OnDestroy()
        {
            StopSound();
            _jet.Clear();
        }

        internal bool PayAmmo()
        {
            // One round of ammo pays for a tenth of a second of flame.
            if (Time.time - _lastAmmo < 0.1f)
                return false;
            // Only a paid call moves the window, so at most one round goes per 0.1 s however many
            // shots are fired.
            _lastAmmo = Time.time;
            return true;
        }

        internal void OnBullet(GameObject bullet)
        {
            // One tick every tenth of a second; the bullets in between are dropped.
            if (Time.time - _lastTick < Flamethrower.SameTick)
            {
                Destroy(bullet);
                return;
            }
            // With several projectiles per shot, only the first inside each 0.1 s window survives.
            _lastTick = Time.time;
            // Inactive children are included too; the jet draws the flame instead.
            var renderers = bullet.GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
                r.enabled = false;
            var range = Flamethrower.RangeOf(_gun);
            var width = Flamethrower.WidthOf(_gun);
            var trail = bullet.GetComponent<RayCastTrail>();
            if (trail != null)
                // A flame is a wall of fire along its front, not a ray: the barrel's width is padded in.
                trail.extraSize += width;
            // No knockback and no screen shake.
            var hit = bullet.GetComponent<ProjectileHit>();
            if (hit != null)
            {
                hit.force = 0f;
                hit.shake = 0f;
            }
            // The tick dies at the flamethrower's range.
            bullet.AddComponent<FlameTick>().Range = range;
            // Kept so HalfWidth can follow later changes to this tick's damage and size.
            _tickHit = hit;
            _tickTrail = trail;
            _flamingUntil = Time.time + Flamethrower.Tick + 0.08f;
        }
    }

    // The Flamethrower's tick: ends the bullet once it has travelled its range or bounced.
    public class FlameTick : UnityEngine.MonoBehaviour
    {
        /// <summary>How far along its own line the tick is allowed to travel.</summary>
        public float Range = Flamethrower.BaseRange;
        private MoveTransform _move;
        private RayHitReflect _reflect;
        private float _bounce;

        private void Start()
        {
            _move = GetComponent<MoveTransform>();
            _reflect = GetComponent<RayHitReflect>();
            // The bounce time at spawn is the baseline, so only a later bounce counts.
            _bounce = _reflect != null ? _reflect.timeOfBounce : 0f;
        }

        /// <summary>
        /// A tick without a MoveTransform is ended at once.
        /// </summary>
        private void Update()
        {
            // Any bounce ends it.
            if (_move == null || _move.distanceTravelled >= Range || (_reflect != null && _reflect.timeOfBounce > _bounce))
                Destroy(gameObject);
        }
    }

    // The flame drawn as a jet of puffs fed from the barrel: each flies out to its reach, stopping short at walls, and
    // fades from pale yellow through fire to dark red.
    internal class FlameJet
    {
        /// <summary>Puffs a second.</summary>
        public const float PerSecond = 60f;
        private const float Life = 0.35f;

        private readonly List<Puff> _puffs = new List<Puff>();

        public void Emit(Vector2 origin, Vector2 dir, float range, float halfWidth)
        {
            // Puffs are at least 0.3 wide and vary ±10%. The spread keeps each puff's edges inside
            // the jet: half width 0.5 gives a width near 0.5 and a spread near 0.25.
            var width = Mathf.Max(0.3f, halfWidth) * UnityEngine.Random.Range(0.9f, 1.1f);
            var spread = Mathf.Max(0f, halfWidth - width * 0.5f);
            var side = new Vector2(-dir.y, dir.x);
            var start = origin + side * UnityEngine.Random.Range(-spread, spread);
            // Reach is measured from the puff's own offset start, so the puffs on one side can
            // stop at a wall that the others pass.
            var reach = Mathf.Min(range, AchooMono.WallDistance(start, dir, range));
            // The sprite starts clear, so nothing shows until Step first colours it.
            _puffs.Add(new Puff
            {
                Sprite = Sprites.Create("Flame", CardArt.Sprite("smoke"), start, 0.1f, Color.clear, 66),
                Origin = start,
                Dir = dir,
                Reach = reach,
                Range = range,
                Width = width,
                Size = 1f,
            });
        }

        public void Step(float dt)
        {
            // Walking backwards keeps RemoveAt from skipping the next puff.
            for (var i = _puffs.Count - 1; i >= 0; i--)
            {
                var puff = _puffs[i];
                puff.Age += dt;
                var life = puff.Age / Life;
                // A sprite destroyed elsewhere is dropped without leaving smoke.
                if (puff.Sprite == null || life >= 1f)
                {
                    if (puff.Sprite != null)
                    {
                        // About 8% of the puffs that burn out leave a smoke puff.
                        if (UnityEngine.Random.value < 0.08f)
                            Smoke.Puff(puff.Sprite.transform.position, 0.3f);
                        UnityEngine.Object.Destroy(puff.Sprite.gameObject);
                    }
                    _puffs.RemoveAt(i);
                    continue;
                }
                // Eases out towards its range, stopping at the wall; a puff held by a wall flattens against it.
                var travel = Mathf.Min(puff.Reach, puff.Range * (1f - (1f - life) * (1f - life)));
                // A puff counts as held by a wall only if it sits within 0.01 of its reach and
                // that reach is at least 0.05 short of the range, so puffs that simply reach full
                // range stay round.
                var flattened = travel >= puff.Reach - 0.01f && puff.Reach < puff.Range - 0.05f;
                // Grows from 45% to full width over the first third of its life.
                var size = puff.Width * Mathf.Lerp(0.45f, 1f, Mathf.Clamp01(life * 3f));
                var t = puff.Sprite.transform;
                t.position = puff.Origin + puff.Dir * travel;
                // Dividing by 85% of the sprite's width makes the drawn puff slightly larger than
                // the target size. A sprite without an image counts as 1 wide.
                var bounds = (puff.Sprite.sprite != null ? puff.Sprite.sprite.bounds.size.x : 1f) * 0.85f;
                t.localScale = (flattened ? new Vector3(size * 1.3f, size * 0.7f, 1f) : Vector3.one * size) / bounds;
                t.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(puff.Dir.y, puff.Dir.x) * Mathf.Rad2Deg + 90f);
                // Pale yellow turns to fire over the first 30% of life, then darkens to deep red.
                var color = life < 0.3f
                    ? Color.Lerp(new Color(1f, 0.95f, 0.55f), Flamethrower.Fire, life / 0.3f)
                    : Color.Lerp(Flamethrower.Fire, new Color(0.75f, 0.15f, 0.05f), (life - 0.3f) / 0.7f);
                // Alpha holds at 0.8 until a quarter of the life has passed, then falls to 0.2
                // when the puff is removed.
                puff.Sprite.color = new Color(color.r, color.g, color.b, 0.8f * Mathf.Clamp01(1.25f - life));
            }
        }

        public void Clear()
        {
            foreach (var puff in _puffs)
                if (puff.Sprite != null)
                    UnityEngine.Object.Destroy(puff.Sprite.gameObject);
            _puffs.Clear();
        }

        private class Puff
        {
            public SpriteRenderer Sprite;
            public Vector2 Origin;
            public Vector2 Dir;
            public float Reach;
            public float Range;
            public float Width;
            public float Age;
            public float Size;
        }
    }
}
