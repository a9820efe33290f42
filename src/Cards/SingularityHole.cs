/*
 * Stages a black hole at a fixed point and pulls nearby players, bullets and physics bodies into
 * it. Init starts a timed hole: a pulsing warning ring shows until Singularity.Warning has passed,
 * then Open builds the layered sprites. InitUntil skips the warning and keeps the hole open while
 * a callback returns true. Each frame after opening, Update checks whether the lifetime has ended,
 * fades the sound, animates the sprites, then runs the player, bullet and object pulls, which each
 * treat anything inside Singularity.CoreRadius specially. BlackHoleArt draws the round sprites in
 * code, and OnDestroy removes every sprite and sound object the hole created.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using static LanroRex.LanroRex;

namespace LanroRex.Cards
{
    /// <summary>
    /// A black hole: a bright, turning accretion disk around a black disk with a sharp event horizon.
    /// It pulls in players, bullets and loose objects, and swallows whatever reaches the middle.
    /// </summary>
    public class SingularityHole : MonoBehaviour
    {
        /// <summary>
        /// Number of debris sprites that Open creates and Visuals moves each frame.
        /// </summary>
        const int Motes = 30;
        /// <summary>
        /// Seconds for the visuals to grow in after opening; also the earliest point at which a
        /// callback-driven hole may start to close.
        /// </summary>
        const float OpenTime = 0.35f;
        /// <summary>
        /// Seconds of collapse animation added after the closing point.
        /// </summary>
        const float CloseTime = 0.5f;
        const float DiskRadius = 5.1000004f;
        /// <summary>
        /// Harmony accessor for PlayerVelocity's private "mass" field, read each frame to scale the
        /// pull on a player.
        /// </summary>
        static readonly HarmonyLib.AccessTools.FieldRef<PlayerVelocity, float> Mass = HarmonyLib.AccessTools.FieldRefAccess<PlayerVelocity, float>("mass");

        Player _owner;
        Vector2 _center;
        /// <summary>
        /// Counts from the start of the warning, so the open lifetime is _age minus
        /// Singularity.Warning.
        /// </summary>
        float _age;
        /// <summary>
        /// Stays -1 until a callback-driven hole decides to close; after that it holds the open
        /// lifetime at which the collapse begins.
        /// </summary>
        float _closeAt = -1f;
        bool _opened;
        /// <summary>
        /// Null for timed holes; set only by InitUntil, and it changes how Duration, the owner
        /// check and closing work.
        /// </summary>
        Func<bool> _keepOpen;

        AudioSource _sound;
        /// <summary>
        /// The source's starting volume, kept so the end fade scales from it rather than from an
        /// already lowered value.
        /// </summary>
        float _soundVolume;

        SpriteRenderer _warnRing, _warnInner, _glow, _shadow, _diskOuter, _diskInner, _horizon, _photon, _shock, _flash;

        /// <summary>
        /// Per-mote renderer, polar angle in radians, distance from the center and speed factor;
        /// the tuples are replaced every frame with the new angle and distance.
        /// </summary>
        readonly List<(SpriteRenderer r, float angle, float distance, float speed)> _motes = new List<(SpriteRenderer, float, float, float)>();

        /// <summary>
        /// Open lifetime before the hole destroys itself. A callback hole reports float.MaxValue
        /// until _closeAt is set; if the callback fails at life 2, Duration becomes 2 + 0.5 = 2.5.
        /// </summary>
        float Duration => _keepOpen != null ? (_closeAt >= 0 ? _closeAt + CloseTime : float.MaxValue) : Singularity.Duration;

        /// <summary>
        /// _age starts at Singularity.Warning, so life begins at 0. Open is called directly and the
        /// warning sprites are never made.
        /// </summary>
        internal void InitUntil(Player owner, Vector2 at, Func<bool> keepOpen)
        {
            _owner = owner;
            _center = at;
            transform.position = at;
            _keepOpen = keepOpen;
            _age = Singularity.Warning;
            Open();
        }

        /// <summary>
        /// Must run before the first Update, which uses _warnRing while the hole is unopened.
        /// </summary>
        internal void Init(Player owner, Vector2 at)
        {
            _owner = owner;
            _center = at;
            transform.position = at;

            _warnRing = Sprites.Create("Singularity warning", Sprites.Ring, at, 20f, Singularity.Purple, 54);
            _warnInner = Sprites.Create("Singularity warning core", Sprites.Ring, at, 3f, Singularity.Purple, 54);
            Sounds.Play(Sounds.KameCharge, at, 0.5f, 0.8f);
        }

        /// <summary>
        /// Every sprite starts fully transparent and only appears once Visuals sets its colour. The
        /// null checks cover holes made by InitUntil, which have no warning sprites.
        /// </summary>
        void Open()
        {
            _opened = true;
            if (_warnRing != null) Destroy(_warnRing.gameObject);
            if (_warnInner != null) Destroy(_warnInner.gameObject);

            // The last argument is the sorting order: glow and shadow at the back, the flash in front.
            _glow = Sprites.Create("Singularity glow", BlackHoleArt.Halo, _center, 20f, Color.clear, 52);
            _shadow = Sprites.Create("Singularity shadow", BlackHoleArt.Halo, _center, 13.26f, Color.clear, 53);
            _diskOuter = Sprites.Create("Singularity disk", BlackHoleArt.DiskOuter, _center, 2f * DiskRadius, Color.clear, 54);
            _diskInner = Sprites.Create("Singularity disk inner", BlackHoleArt.DiskInner, _center, 1.5f * DiskRadius, Color.clear, 55);
            for (int i = 0; i < Motes; i++)
            {
                var mote = Sprites.Create("Singularity debris", Sprites.Circle, _center, 1f, Color.clear, 56);
                // Random start angle of 0 to 2π radians, distance of 1.5 to 10 units and speed
                // factor of 0.7 to 1.3.
                _motes.Add((mote, UnityEngine.Random.Range(0f, Mathf.PI * 2f), UnityEngine.Random.Range(1.5f, 10f), UnityEngine.Random.Range(0.7f, 1.3f)));
            }
            _horizon = Sprites.Create("Singularity horizon", BlackHoleArt.Horizon, _center, 3.1499999f, Color.clear, 57);
            _photon = Sprites.Create("Singularity photon ring", Sprites.Ring, _center, 3.2250001f, Color.clear, 58);
            _shock = Sprites.Create("Singularity shockwave", Sprites.Ring, _center, 1f, Color.clear, 58);
            _flash = Sprites.Create("Singularity flash", BlackHoleArt.Halo, _center, 1f, Color.clear, 59);

            _sound = Sounds.Play(Sounds.BlackHole, _center, 1f, 1f);
            _soundVolume = _sound != null ? _sound.volume : 0f;
        }

        void Update()
        {
            _age += Time.deltaTime;

            if (!_opened)
            {
                // t runs from 0 to 1 over the warning, so the inner ring shrinks from 12 units (3
                // × 4) to 3.
                float t = _age / Singularity.Warning;
                // Oscillates between 0 and 1 at 20 radians per second and drives both rings'
                // pulsing alpha.
                float phase = 0.5f + 0.5f * Mathf.Sin(_age * 20f);
                _warnRing.color = new Color(Singularity.Purple.r, Singularity.Purple.g, Singularity.Purple.b, 0.25f + 0.35f * phase);
                Resize(_warnInner, 3f * Mathf.Lerp(4f, 1f, t));
                _warnInner.color = new Color(1f, 0.3f, 0.9f, 0.5f + 0.5f * phase);

                // Returning here means the first opened frame of a timed hole runs no visuals or
                // pulls.
                if (_age >= Singularity.Warning) Open();
                return;
            }

            float life = _age - Singularity.Warning;

            // Latched only once. Taking the Max with OpenTime lets a hole that is released early
            // still finish opening: a release at life 0.1 sets _closeAt to 0.35 and Duration to
            // 0.85.
            if (_keepOpen != null && _closeAt < 0 && (!_keepOpen() || life >= CallOfTheVoid.MaxDuration))
                _closeAt = Mathf.Max(life, OpenTime);

            if (life >= Duration)
            {
                Destroy(gameObject);
                return;
            }
            if (_sound != null)
                _sound.volume = _soundVolume * Mathf.Clamp01((Duration - life) / 0.4f);

            Visuals(life);
            PullPlayers();
            PullBullets();
            PullObjects();
        }

        /// <summary>How deep into the well something is. 0 at the edge of the field, 1 at the ring.</summary>
        float Closeness(float distance) => Mathf.Clamp01(1f - (distance - Singularity.CoreRadius) / 8.5f);

        /// <summary>
        /// Only players whose PhotonView belongs to this client are touched, so each client moves
        /// and damages its own players. A callback hole spares its owner.
        /// </summary>
        void PullPlayers()
        {
            foreach (var player in PlayerManager.instance.players)
            {
                if (player == null || player.data.dead || !player.data.isPlaying || !player.data.view.IsMine)
                    continue;
                if (_keepOpen != null && player == _owner)
                    continue;

                Vector2 toCenter = _center - (Vector2)player.transform.position;
                float distance = toCenter.magnitude;
                if (distance > Singularity.PullRadius)
                    continue;

                // At the singularity there is nothing to push against. Takes effect instantly regardless of mass.
                if (distance <= Singularity.CoreRadius)
                {
                    Log.LogInfo($"Singularity: player {player.playerID} fell into the black hole");
                    // Damage 100 times the player's max health, sent to all clients with the
                    // hole's owner as the source.
                    float insta = player.data.maxHealth * 100f;
                    player.data.view.RPC("RPCA_SendTakeDamage", RpcTarget.All, Vector2.down * insta, (Vector2)player.transform.position, true, _owner.playerID);
                    continue;
                }

                // Blends from edge to core force by Closeness. When mass is positive, the force is
                // scaled by its ratio to Singularity.BaseMass and by PullFactor of max health;
                // otherwise it is left unscaled.
                float force = Mathf.Lerp(Singularity.PlayerPullEdge, Singularity.PlayerPullCore, Closeness(distance));
                float mass = Mass(player.data.playerVel);
                if (mass > 0)
                    force *= mass / Singularity.BaseMass * Singularity.PullFactor(player.data.maxHealth);

                // Unit direction times force times deltaTime, applied as an impulse every frame.
                player.data.healthHandler.TakeForce(toCenter / distance * force * Time.deltaTime, ForceMode2D.Impulse, false, true, 0f);
            }
        }

        void PullObjects()
        {
            // Only the master client or an offline game may remove networked objects. Other
            // clients skip networked bodies entirely, so they neither pull nor destroy them.
            bool canDestroy = PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode;
            // OverlapCircleAll returns one entry per collider. HashSet.Add returns false for a
            // body already seen, so a body with several colliders is handled once per frame.
            var done = new HashSet<Rigidbody2D>();

            foreach (var hit in Physics2D.OverlapCircleAll(_center, Singularity.PullRadius))
            {
                Rigidbody2D body = hit.attachedRigidbody;
                if (body == null || body.isKinematic || !body.simulated || !done.Add(body))
                    continue;
                if (body.GetComponentInParent<Player>() != null)
                    continue;
                // Bullets have their own handling, this is for loose props.
                if (body.GetComponent<ProjectileHit>() != null)
                    continue;

                var view = body.GetComponent<PhotonView>();
                if (view != null && !canDestroy)
                    continue;

                Vector2 toCenter = _center - body.position;
                float distance = toCenter.magnitude;

                if (distance <= Singularity.CoreRadius)
                {
                    Log.LogInfo("Singularity: swallowed " + body.name);
                    if (view != null)
                    {
                        // Hidden locally at once, before the networked destroy is carried out.
                        body.gameObject.SetActive(false);
                        PhotonNetwork.Destroy(body.gameObject);
                    }
                    else
                    {
                        Destroy(body.gameObject);
                    }
                    continue;
                }

                Vector2 dir = toCenter / distance;
                float t = Closeness(distance);
                // The part of the velocity across the pull direction. It is damped by the fraction
                // (1 + 3t)·dt, capped at 1 (about 6.7% per frame at t = 1 and 60 fps), which turns
                // orbits into an inward fall.
                Vector2 sideways = body.velocity - dir * Vector2.Dot(body.velocity, dir);
                body.velocity -= sideways * Mathf.Clamp01((1f + 3f * t) * Time.deltaTime);
                body.velocity += dir * Mathf.Lerp(Singularity.ObjectPullEdge, Singularity.ObjectPullCore, t) * Time.deltaTime;
                // Spin grows from 360°/s² at the edge to five times that at the core.
                body.angularVelocity += 360f * Time.deltaTime * (1f + 4f * t);
            }
        }

        /// <summary>
        /// Searches the whole scene each frame for MoveTransform objects that carry a
        /// ProjectileHit. Inside the core, only the client that owns a bullet's view removes it;
        /// others just stop steering it.
        /// </summary>
        void PullBullets()
        {
            foreach (var move in FindObjectsOfType<MoveTransform>())
            {
                if (move.GetComponent<ProjectileHit>() == null)
                    continue;

                Vector2 toCenter = _center - (Vector2)move.transform.position;
                float distance = toCenter.magnitude;
                if (distance > Singularity.PullRadius)
                    continue;

                if (distance <= Singularity.CoreRadius)
                {
                    var view = move.GetComponent<PhotonView>();
                    if (view != null && view.IsMine)
                        PhotonNetwork.Destroy(move.gameObject);
                    continue;
                }

                float acceleration = Mathf.Lerp(Singularity.BulletPullEdge, Singularity.BulletPullCore, Closeness(distance));
                float t = Closeness(distance);
                Vector3 dir = toCenter / distance;
                Vector3 sideways = move.velocity - dir * Vector3.Dot(move.velocity, dir);
                // Same sideways damping as for objects but steeper, using 1 + 4t, then inward
                // acceleration blended from edge to core.
                move.velocity -= sideways * Mathf.Clamp01((1f + 4f * t) * Time.deltaTime);
                move.velocity += dir * acceleration * Time.deltaTime;
            }
        }

        void Visuals(float life)
        {
            // open rises from 0 to 1 over OpenTime. breathe peaks at 1.15 halfway through and is
            // back to 1 when fully open, so the disk overshoots briefly.
            float open = Mathf.Clamp01(life / OpenTime);
            float breathe = 1f + 0.15f * Mathf.Sin(open * Mathf.PI);

            // 0 until CloseTime before the end and 1 at the end. It stays 0 while Duration is
            // float.MaxValue.
            float close = Mathf.Clamp01((life - (Duration - CloseTime)) / CloseTime);

            // The singularity gutters out when its lifetime ends.
            float fade = 1f - close * close;
            float diskScale = open * breathe * fade;
            // The cube makes the light linger longer than the disk: at close 0.5, fade is 0.75 but
            // glow is 0.875.
            float glow = Mathf.Clamp01(open * 2f) * (1f - close * close * close);

            // It keeps turning briefly after the collapse starts, so the disk spirals inward instead of snapping.
            float state = life + close * close * 2f;

            const float R = DiskRadius;

            // A wide faint violet glow, and a dark shadow behind the disk.
            _glow.color = new Color(0.45f, 0.10f, 0.75f, 0.3f * glow);
            Resize(_glow, 20f * Mathf.Lerp(0.6f, 1f, open) * fade);

            _shadow.color = new Color(0f, 0f, 0f, 0.55f * glow);
            Resize(_shadow, 13.26f * diskScale);

            // The outer edge is broad and faint, like the disk images furthest from the hole.
            _diskOuter.color = new Color(1f, 1f, 1f, 0.9f * glow);
            Resize(_diskOuter, 2f * R * diskScale);
            _diskOuter.transform.rotation = Quaternion.Euler(0, 0, -state * 70f);

            _diskInner.color = new Color(1f, 1f, 1f, glow);
            Resize(_diskInner, 1.5f * R * diskScale * (1f + 0.04f * Mathf.Sin(life * 7f)));
            _diskInner.transform.rotation = Quaternion.Euler(0, 0, -state * 160f);

            // A razor-sharp black disk. Inside the event horizon nothing, not even light, escapes.
            float horizon = 3.1499999f * diskScale * (1f + 0.03f * Mathf.Sin(life * 13f));
            _horizon.color = new Color(1f, 1f, 1f, Mathf.Clamp01(open * 3f) * fade);
            Resize(_horizon, horizon);

            // The photon sphere. Bright, and dancing.
            float ringGlow = 0.75f + 0.25f * Mathf.Sin(life * 23f) * Mathf.Sin(life * 7f);
            _photon.color = new Color(1f, 0.82f, 1f, ringGlow * glow);
            Resize(_photon, horizon * 1.04f);

            // A shockwave ring spreads out as it opens, and a short flash marks the collapse.
            float flash = Mathf.Clamp01(life / 0.6f);
            _shock.color = new Color(0.85f, 0.6f, 1f, 0.8f * (1f - flash));
            Resize(_shock, Mathf.Lerp(1.5f, 20f, Mathf.Sqrt(flash)));

            // burst goes from 0 to 1 over the last 0.15 s. The sine makes the flash rise and fall
            // back to 0 at the end while it grows from 1.5 to 6 units.
            float burst = Mathf.Clamp01((life - (Duration - 0.15f)) / 0.15f);
            _flash.color = new Color(1f, 0.9f, 1f, Mathf.Sin(burst * Mathf.PI) * 0.9f);
            Resize(_flash, 1.5f * (1f + 3f * burst));

            for (int i = 0; i < _motes.Count; i++)
            {
                var (sr, angle, distance, speed) = _motes[i];

                // Closeness uses each mote's own distance: infall speed is speed·(2 + 14t²) and
                // angular speed is speed·(0.6 + 5t).
                float t = Closeness(distance);
                // Debris falls in and orbits faster the deeper it is.
                float infall = speed * (2f + 14f * t * t);
                float orbit = speed * (0.6f + 5f * t);

                distance -= Time.deltaTime * infall;
                angle -= Time.deltaTime * orbit;
                // A mote that reaches 1.35 units respawns 7 to 10 units out at a new angle and
                // keeps its speed factor.
                if (distance <= 1.3499999f)
                {
                    distance = UnityEngine.Random.Range(7f, 10f);
                    angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                }

                _motes[i] = (sr, angle, distance, speed);

                Vector2 radial = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                // Scaling by fade draws the debris in toward the center during the collapse.
                sr.transform.position = _center + radial * distance * fade;

                // Velocity direction: the clockwise tangent times linear orbit speed, minus
                // infall. The sprite's x-axis is turned along it, and x is stretched with its
                // magnitude.
                Vector2 tangent = new Vector2(radial.y, -radial.x) * orbit * distance - radial * infall;
                sr.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(tangent.y, tangent.x) * Mathf.Rad2Deg);

                // Motion blur along the direction of travel.
                float length = 0.12f + (0.22f - 0.12f) * t;
                sr.transform.localScale = new Vector3(length + tangent.magnitude * 0.06f, length, 1f);

                // Violet far out, near white at the edge where the disk is densest.
                Color star = Color.Lerp(new Color(0.55f, 0.25f, 0.95f), new Color(1f, 0.85f, 1f), t * t);
                sr.color = new Color(star.r, star.g, star.b, glow * (0.25f + 0.75f * t));
            }
        }

        /// <summary>
        /// Scales a sprite so its world width equals diameter. BlackHoleArt sprites are 256 px at
        /// 256 pixels per unit, so their width is one unit and the scale equals the diameter.
        /// </summary>
        static void Resize(SpriteRenderer sr, float diameter)
        {
            float native = sr.sprite != null ? sr.sprite.bounds.size.x : 1f;
            sr.transform.localScale = Vector3.one * diameter / native;
        }

        /// <summary>
        /// Also removes warning sprites when the hole dies before opening. Sprites never created
        /// are null and skipped.
        /// </summary>
        void OnDestroy()
        {
            if (_sound != null) Destroy(_sound.gameObject);
            foreach (var sr in new[] { _warnRing, _warnInner, _glow, _shadow, _diskOuter, _diskInner, _horizon, _photon, _shock, _flash })
                if (sr != null) Destroy(sr.gameObject);
            foreach (var mote in _motes)
                if (mote.r != null) Destroy(mote.r.gameObject);
        }
    }

    /// <summary>Round sprites for the black hole, drawn in code once and cached.</summary>
    internal static class BlackHoleArt
    {
        /// <summary>
        /// Texture side in pixels, also used as pixels per unit so every sprite is one world unit
        /// wide.
        /// </summary>
        const int Size = 256;

        static Sprite _halo, _diskOuter, _diskInner, _horizon;

        /// <summary>
        /// Each property builds its sprite on first access and reuses it afterwards. Halo alpha is
        /// (1 − r)^1.8, so at half radius it is about 0.29.
        /// </summary>
        public static Sprite Halo => _halo ?? (_halo = Make((r, a) => new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - r), 1.8f))));

        /// <summary>
        /// Opaque black out to r 0.86, then eased to transparent at the rim.
        /// </summary>
        public static Sprite Horizon => _horizon ?? (_horizon = Make((r, a) => new Color(0, 0, 0, 1f - Smooth(0.86f, 1f, r))));

        public static Sprite DiskOuter => _diskOuter ?? (_diskOuter = Make((r, a) => Disk(r, a, arms: 3, twist: 7f, inner: 0.30f, outer: 1.00f)));

        public static Sprite DiskInner => _diskInner ?? (_diskInner = Make((r, a) => Disk(r, a, arms: 2, twist: 11f, inner: 0.38f, outer: 0.95f)));

        /// <summary>
        /// r is the radius normalised from 0 at the center to 1 at the rim; angle is in radians.
        /// profile eases in over 0.12 past inner and fades out over the last 0.30 before outer.
        /// </summary>
        static Color Disk(float r, float angle, int arms, float twist, float inner, float outer)
        {
            // Compact, dense, and disappearing into the edge of the light.
            float profile = Smooth(inner, inner + 0.12f, r) * (1f - Smooth(outer - 0.30f, outer, r));

            // Several long arms curled around by the frame dragging, rather than one solid soft streak.
            float stem = 0.5f + 0.5f * Mathf.Cos(arms * angle + twist * Mathf.Log(Mathf.Max(0.01f, r)));
            // The cosine is constant along log spirals, so bright bands curl around the center;
            // squaring narrows them. The Max avoids Log(0) at the center.
            stem *= stem;

            // Not a smooth graph: the structure is defined enough that the shapes read against the halo.
            float structure = 0.78f + 0.22f * Mathf.Sin(r * 140f + 2f * Mathf.Sin(angle * 3f));

            // Near white at the hot inner edge, deepening to dark violet towards the outside.
            float cool = 1f - Mathf.InverseLerp(inner, outer, r);
            Color c = Color.Lerp(new Color(0.3f, 0.05f, 0.55f), new Color(0.95f, 0.35f, 1f), cool);
            c = Color.Lerp(c, new Color(1f, 0.92f, 1f), cool * cool * cool);

            float intensity = profile * (0.25f + 0.75f * stem) * structure * (0.5f + 0.5f * cool);
            // Brightness grows with profile, arm and edge factors, gets a 1.3 gain and is clamped
            // to 1 for alpha.
            return new Color(c.r, c.g, c.b, Mathf.Clamp01(intensity * 1.3f));
        }

        /// <summary>
        /// Smoothstep: 0 at or below from, 1 at or above to, eased between; halfway gives 0.5.
        /// </summary>
        static float Smooth(float from, float to, float x)
        {
            float t = Mathf.Clamp01((x - from) / (to - from));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Maps each pixel center to −1..1 on both axes. Pixels outside the unit circle are
        /// transparent; the others get the callback's colour for their radius and angle. The
        /// sprite's pivot is its center.
        /// </summary>
        static Sprite Make(Func<float, float, Color> pixel)
        {
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };

            var pixels = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    float nx = ((x + 0.5f) / Size) * 2f - 1f;
                    float ny = ((y + 0.5f) / Size) * 2f - 1f;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    pixels[y * Size + x] = r > 1f ? Color.clear : pixel(r, Mathf.Atan2(ny, nx));
                }
            }

            texture.SetPixels(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), Size);
        }
    }
}
