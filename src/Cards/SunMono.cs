/*
 * Draws and applies a player's sun aura. Start builds separate heat, ray, edge, pulse, ember and
 * corona sprites and picks sorting orders around the player's own sprites. Each Update sizes and
 * animates them from Sun.RadiusOf, and, while the player is alive and playing, burns enemies
 * inside that radius. Burn damage goes out as tick-sized RPCs, with partial ticks kept per enemy
 * in _sinceTick, while _nextFlame limits how often flames spawn on each enemy. Every frame moves
 * the created sprites onto the player; OnDisable hides them and OnDestroy destroys their objects.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>
    /// The sun's burn and its visuals: a warm heat glow, turning rays, a pulsing edge at the burn radius,
    /// rising embers, a corona with twinkles, and flames on the enemies it burns.
    /// </summary>
    public class SunMono : MonoBehaviour
    {
        /// <summary>
        /// Number of ember slots; a slot is refilled as soon as its ember expires, so this many are
        /// always in use while shining.
        /// </summary>
        private const int EmberCount = 22;
        /// <summary>
        /// A pulse starts every 1.4 seconds and takes 1.1 of them to grow, which leaves 0.3 seconds
        /// of each cycle with no pulse.
        /// </summary>
        private const float PulseEvery = 1.4f;

        private const float PulseTime = 1.1f;
        private static readonly Color Orange = new(1f, 0.55f, 0.15f);
        private static readonly Color Red = new(1f, 0.3f, 0.1f);
        /// <summary>
        /// Generated sprites shared by every SunMono, built once on first use by the sprite
        /// properties near the end of the class.
        /// </summary>
        private static Sprite _heatSprite;
        private static Sprite _raysSprite;
        private static Sprite _wideRaysSprite;
        private static Sprite _edgeSprite;
        private static Sprite _pulseSprite;
        private static Sprite _softSprite;
        private Player _player;
        private SpriteRenderer _heat;
        private SpriteRenderer _rays;
        private SpriteRenderer _wideRays;
        private SpriteRenderer _edge;
        private SpriteRenderer _pulse;
        private SpriteRenderer _corona;
        private SpriteRenderer[] _embers;
        /// <summary>
        /// Motion data for the ember at the same index in _embers.
        /// </summary>
        private Ember[] _emberState;
        /// <summary>
        /// Sorting layer and order that put twinkles just above the player's frontmost sprite.
        /// </summary>
        private int _twinkleLayer;
        private int _twinkleOrder;
        /// <summary>
        /// Time of the last twinkle spawn, used to allow at most one twinkle every 0.12 seconds.
        /// </summary>
        private float _lastTwinkle;

        private void Start()
        {
            _player = GetComponent<Player>();
            // Every sprite starts clear until Visuals colours it. Orders 3 to 6 stack heat and
            // wide rays below rays and pulse, then the edge, then the embers.
            _heat = Sprites.Create("Sun heat", HeatSprite, transform.position, 1f, Color.clear, 3);
            _wideRays = Sprites.Create("Sun rays", WideRaysSprite, transform.position, 1f, Color.clear, 3);
            _rays = Sprites.Create("Sun rays", RaysSprite, transform.position, 1f, Color.clear, 4);
            _pulse = Sprites.Create("Sun pulse", PulseSprite, transform.position, 1f, Color.clear, 4);
            _edge = Sprites.Create("Sun edge", EdgeSprite, transform.position, 1f, Color.clear, 5);
            _embers = new SpriteRenderer[EmberCount];
            _emberState = new Ember[EmberCount];
            for (int i = 0; i < EmberCount; i++)
            {
                _embers[i] = Sprites.Create("Sun ember", SoftSprite, transform.position, 1f, Color.clear, 6);
                // Backdating birth by up to two seconds staggers the embers, so they do not all
                // rise and respawn together.
                _emberState[i] = NewEmber(Time.time - Random.value * 2f);
            }

            // Behind the body so the ears and eyes never get hidden.
            SpriteRenderer back = null;
            SpriteRenderer front = null;
            // Includes inactive children. UI canvases and the aura's own sprites are skipped,
            // leaving the lowest and highest sorting orders among the player's own sprites.
            foreach (SpriteRenderer sr in GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (sr.GetComponentInParent<Canvas>() != null || sr == _heat || sr == _rays || sr == _wideRays || sr == _pulse || sr == _edge || System.Array.IndexOf(_embers, sr) >= 0) {
                    continue;
                }
                if (back == null || sr.sortingOrder < back.sortingOrder) back = sr;
                if (front == null || sr.sortingOrder > front.sortingOrder) front = sr;
            }
            // With no player sprite found, the corona falls back to order 4 on its default layer.
            _corona = Sprites.Create("Sun corona", SoftSprite, transform.position, 1f, Sun.Light,
                back != null ? back.sortingOrder - 1 : 4);
            if (back != null) _corona.sortingLayerID = back.sortingLayerID;
            _twinkleLayer = front != null ? front.sortingLayerID : 0;
            // With no player sprite found, twinkles use order 60 on layer 0.
            _twinkleOrder = front != null ? front.sortingOrder + 1 : 60;
        }

        /// <summary>
        /// Places the ember at a random point inside the unit circle, later scaled by the radius,
        /// with a life of 1.2 to 2.2 seconds, a size of 0.18 to 0.4 and a sideways drift from -1 to
        /// 1.
        /// </summary>
        private static Ember NewEmber(float born)
        {
            Vector2 direction = Random.insideUnitCircle;
            return new Ember
            {
                offset = direction,
                born = born,
                life = Random.Range(1.2f, 2.2f),
                size = Random.Range(0.18f, 0.4f),
                drift = Random.Range(-1f, 1f)
            };
        }

        /// <summary>
        /// Hides rather than destroys, so the sprites can come back when Visuals runs again. The
        /// null checks cover a disable before Start has created them.
        /// </summary>
        private void OnDisable()
        {
            foreach (SpriteRenderer sr in new[] { _heat, _rays, _wideRays, _edge, _pulse, _corona })
            {
                if (sr != null) sr.enabled = false;
            }
            // _embers is null until Start runs, hence the empty fallback.
            foreach (SpriteRenderer sr in _embers ?? new SpriteRenderer[0]) {
                if (sr != null) sr.enabled = false;
            }
        }

        /// <summary>
        /// Destroys the sprites' whole objects, because they are made as separate objects rather
        /// than as parts of this component.
        /// </summary>
        private void OnDestroy()
        {
            List<SpriteRenderer> bits = new() { _heat, _rays, _wideRays, _edge, _pulse, _corona };
            if (_embers != null) bits.AddRange(_embers);
            foreach (SpriteRenderer sr in bits)
            {
                if (sr != null) Destroy(sr.gameObject);
            }
        }

        /// <summary>
        /// Only a living player who is in the round shines.
        /// </summary>
        private bool Shining => _player != null && !_player.data.dead && _player.data.isPlaying;

        /// <summary>
        /// Visuals runs every frame, even when the player is not shining, because it is what
        /// switches the sprites off.
        /// </summary>
        private void Update()
        {
            float radius = Sun.RadiusOf(_player);
            Visuals(radius);
            if (!Shining)
            {
                // Clearing the tick progress makes every enemy start from zero owed time when the
                // sun next shines.
                _sinceTick.Clear();
                return;
            }
            Burn(radius);
        }

        private void Burn(float radius)
        {
            // Burn strength scales with the number of Sun cards the player holds; with no copies
            // the damage is zero.
            int cards = ChaosCard.Count(_player, Sun.Card);
            foreach (Player enemy in PlayerManager.instance.players)
            {
                // An enemy is skipped if it is on the same team, dead, out of the round, outside
                // the radius, or not owned by this client. Only the client that owns an enemy's
                // view sends that enemy's damage. A skipped enemy also loses its partial tick.
                if (enemy == _player || enemy.teamID == _player.teamID || !enemy.data.view.IsMine ||
                    enemy.data.dead || !enemy.data.isPlaying ||
                    Vector2.Distance(enemy.transform.position, transform.position) > radius)
                {
                    _sinceTick.Remove(enemy);
                    continue;
                }
                // A missing entry leaves elapsed at 0.
                _sinceTick.TryGetValue(enemy, out float elapsed);
                elapsed += Time.deltaTime;
                // The whole ticks we owe, paid out at a quarter of a second a tick.
                while (elapsed >= Sun.Tick)
                {
                    elapsed -= Sun.Tick;
                    // Damage per tick is a share of the burner's own max health. With 100 max
                    // health, two cards, a HealthPerSecond of 0.05 and a Tick of 0.25, each tick
                    // deals 100 × 0.05 × 2 × 0.25 = 2.5.
                    float damage = _player.data.maxHealth * Sun.HealthPerSecond * cards * Sun.Tick;
                    Vector2 direction = enemy.transform.position - transform.position;
                    // An enemy at the sun's centre has no direction, so the push falls back to
                    // straight up instead of a zero vector.
                    direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector2.up;
                    // The vector carries both the direction and the amount of damage; the RPC goes
                    // to all clients, with the burner's playerID as the source.
                    enemy.data.view.RPC("RPCA_SendTakeDamage", RpcTarget.All,
                        direction * damage, (Vector2)enemy.transform.position, true, _player.playerID);
                }
                // Time left over below one tick carries into the next frame, so the damage rate
                // does not depend on frame rate.
                _sinceTick[enemy] = elapsed;
            }
        }

        private void Visuals(float radius)
        {
            // All aura sprites switch on and off together with Shining; the rest of the method
            // animates each layer from Time.time.
            bool shining = Shining;
            foreach (SpriteRenderer sr in new[] { _heat, _rays, _wideRays, _edge, _pulse, _corona })
            {
                sr.enabled = shining;
            }
            foreach (SpriteRenderer sr in _embers)
            {
                sr.enabled = shining;
            }
            if (!shining)
            {
                return;
            }
            Vector3 position = transform.position;
            float time = Time.time;
            float diameter = radius * 2f;
            // Two sine waves at unrelated speeds make flicker wander irregularly, always within 0
            // to 1.
            float flicker = 0.5f + 0.3f * Mathf.Sin(time * 3.7f) + 0.2f * Mathf.Sin(time * 9.1f);

            foreach (SpriteRenderer glow in new[] { _heat, _rays, _wideRays, _edge, _pulse })
            {
                glow.transform.position = position;
            }
            _heat.transform.localScale = Vector3.one * diameter;
            _heat.color = new Color(Sun.Light.r, Sun.Light.g, Sun.Light.b, 0.22f + 0.05f * flicker);
            _rays.transform.localScale = Vector3.one * diameter;
            // The two ray layers turn in opposite directions, 7 and 4 degrees a second, so their
            // beams keep crossing.
            _rays.transform.rotation = Quaternion.Euler(0f, 0f, time * 7f);
            _rays.color = new Color(1f, 0.92f, 0.6f, 0.2f + 0.06f * flicker);
            _wideRays.transform.localScale = Vector3.one * diameter * 0.95f;
            _wideRays.transform.rotation = Quaternion.Euler(0f, 0f, -time * 4f);
            _wideRays.color = new Color(Orange.r, Orange.g, Orange.b, 0.13f + 0.04f * flicker);

            // The burn edge lines up with the burn radius.
            _edge.transform.localScale = Vector3.one * diameter * (1f + 0.006f * Mathf.Sin(time * 11f));
            _edge.color = new Color(Orange.r, Orange.g, Orange.b, 0.3f + 0.15f * flicker);

            // Time into the current cycle over the pulse length. At time 2.0, Repeat gives 0.6 and
            // beat is about 0.55. From 1.1 to 1.4 seconds into each cycle beat is 1 or more, and
            // the pulse is hidden.
            float beat = Mathf.Repeat(time, PulseEvery) / PulseTime;
            if (beat < 1f)
            {
                // The square root makes the ring expand fast and then slow down, from 15% to the
                // full diameter; its alpha rises and falls with the sine and is weakened toward
                // the end.
                _pulse.transform.localScale = Vector3.one * diameter * Mathf.Lerp(0.15f, 1f, Mathf.Sqrt(beat));
                _pulse.color = new Color(Sun.Light.r, Sun.Light.g, Sun.Light.b,
                    0.22f * Mathf.Sin(beat * Mathf.PI) * (1f - beat * 0.5f));
            }
            else
            {
                _pulse.color = Color.clear;
            }

            for (int i = 0; i < EmberCount; i++)
            {
                Ember ember = _emberState[i];
                // 0 when the ember is born and 1 when it dies, measured in units of its own life.
                float age = (time - ember.born) / ember.life;
                if (age >= 1f)
                {
                    // Struct copy and array slot are both replaced, so the next lines work on the
                    // new ember.
                    ember = _emberState[i] = NewEmber(time);
                    age = 0f;
                }
                SpriteRenderer sr = _embers[i];
                // Embers start at their offset scaled by the radius, rise 2.2 units over their
                // life, drift up to 0.8 units sideways and wobble by 0.15; adding the index to the
                // sine keeps them out of step.
                Vector2 spot = (Vector2)position + ember.offset * radius +
                    new Vector2(ember.drift * age * 0.8f + Mathf.Sin(time * 3f + i) * 0.15f, age * 2.2f);
                sr.transform.position = spot;
                sr.transform.localScale = Vector3.one * ember.size * (1f - 0.5f * age);
                // Light to orange over the first half of life, orange to red over the second; the
                // alpha below peaks at 0.8 midway.
                Color color = age < 0.5f ? Color.Lerp(Sun.Light, Orange, age * 2f) : Color.Lerp(Orange, Red, (age - 0.5f) * 2f);
                color.a = Mathf.Sin(age * Mathf.PI) * 0.8f;
                sr.color = color;
            }

            // The corona and twinkles are sized from the player's own scale, not from the burn
            // radius.
            float corona = transform.localScale.x;
            _corona.transform.position = position;
            _corona.transform.localScale = Vector3.one * corona * (3.4f + 0.3f * Mathf.Sin(time * 6f));
            _corona.color = new Color(1f, 0.9f, 0.5f, 0.9f);

            // At most one twinkle every 0.12 seconds, at a random point within 90% of the player's
            // scale; SunTwinkle holds it at that offset from the player.
            if (time - _lastTwinkle >= 0.12f)
            {
                _lastTwinkle = time;
                Vector2 spot = (Vector2)position + Random.insideUnitCircle * corona * 0.9f;
                SpriteRenderer twinkle = Sprites.Create("Sun twinkle", CardArt.Sprite("twinkle"),
                    spot, 1f, Color.white, _twinkleOrder);
                twinkle.sortingLayerID = _twinkleLayer;
                twinkle.gameObject.AddComponent<SunTwinkle>().Init(transform, spot - (Vector2)position, corona * 0.6f);
            }

            // Unlike Burn, this loop does not check view ownership, so every client shows flames
            // on every enemy in the radius. Each enemy gets at most one flame every 0.05 seconds.
            foreach (Player enemy in PlayerManager.instance.players)
            {
                if (enemy == null || enemy == _player || enemy.teamID == _player.teamID || enemy.data.dead || !enemy.data.isPlaying ||
                    Vector2.Distance(enemy.transform.position, position) > radius)
                {
                    continue;
                }
                _nextFlame.TryGetValue(enemy, out float next);
                if (time < next)
                {
                    continue;
                }
                _nextFlame[enemy] = time + 0.05f;
                float size = enemy.transform.localScale.x;
                // Spots are scaled by the enemy's size and reach further below its centre (0.5)
                // than above it (0.3).
                Vector2 spot = (Vector2)enemy.transform.position + new Vector2(Random.Range(-0.6f, 0.6f), Random.Range(-0.5f, 0.3f)) * size;
                SpriteRenderer flame = Sprites.Create("Sun flame", SoftSprite, spot, 1f, Sun.Light, 62);
                flame.gameObject.AddComponent<SunFlame>().Init(Random.Range(0.35f, 0.6f) * size);
            }
        }

        /// <summary>
        /// Each sprite property builds its image once on first access and caches it in the matching
        /// static field. The shape functions take a radius r and an angle and give 0 from r = 1
        /// outward; heat falls from full at the centre to zero at the rim.
        /// </summary>
        private static Sprite HeatSprite => _heatSprite ??= Sprites.Generate(256, (r, _) => r < 1f ? Mathf.Pow(1f - r, 1.8f) : 0f);
        private static Sprite RaysSprite => _raysSprite ??= Sprites.Generate(512, (r, a) => Rays(r, a, 12, 18f, 0.55f));
        private static Sprite WideRaysSprite => _wideRaysSprite ??= Sprites.Generate(512, (r, a) => Rays(r, a, 7, 4f, 0.7f));

        /// <summary>
        /// Brightness of a ray pattern at radius r and angle. count beams come from the cosine,
        /// narrowed by sharpness, and each beam reaches between reach and 1 of the radius.
        /// </summary>
        private static float Rays(float r, float angle, int count, float sharpness, float reach)
        {
            if (r >= 1f) return 0f;
            float beam = Mathf.Pow(Mathf.Max(0f, Mathf.Cos(angle * count)), sharpness);
            // Each beam's length comes from its rounded beam index, so neighbouring beams differ
            // but a single beam keeps one length along its whole span.
            float length = Mathf.Lerp(reach, 1f, 0.5f + 0.5f * Mathf.Sin(Mathf.Repeat(Mathf.Round(angle * count / (2f * Mathf.PI)), count) * 2.7f));
            float fade = Mathf.Clamp01(1f - r / length);
            // Fading twice gives a softer tail. Clamp01(r × 8) ramps the beams in from zero at the
            // centre to full at r = 0.125, where they would otherwise crowd together.
            return beam * fade * fade * Mathf.Clamp01(r * 8f);
        }

        private static Sprite EdgeSprite => _edgeSprite ??= Sprites.ThinRing(0.015f);

        /// <summary>
        /// A thin ring peaking at r = 0.92, about 0.06 wide, cut off sharply toward r = 1.
        /// </summary>
        private static Sprite PulseSprite => _pulseSprite ??= Sprites.Generate(256,
            (r, _) => Mathf.Exp(-Mathf.Pow((r - 0.92f) / 0.06f, 2f)) * Mathf.Clamp01((1f - r) * 30f));

        /// <summary>
        /// Soft round dot used here for the embers, corona and flames, and internal so other code
        /// in the assembly can reach it.
        /// </summary>
        internal static Sprite SoftSprite => _softSprite ??= Sprites.Generate(64,
            (r, _) => r < 1f ? (1f - r) * (1f - r) : 0f);

        /// <summary>
        /// Plain data for one ember. As a struct it is copied on read, so changes only stick when
        /// they are written back to the array slot.
        /// </summary>
        private struct Ember
        {
            public Vector2 offset;
            public float born;
            public float life;
            public float size;
            public float drift;
        }

        /// <summary>
        /// Per enemy, the time gathered toward its next burn tick; an entry goes as soon as the
        /// enemy leaves the burn.
        /// </summary>
        private readonly Dictionary<Player, float> _sinceTick = new();
        /// <summary>
        /// Per enemy, the earliest time another flame may spawn on it.
        /// </summary>
        private readonly Dictionary<Player, float> _nextFlame = new();
    }
}
