/*
 * An iceberg is built where a frost grenade lands: a polygon collider in the Outline shape with a
 * sprite on top, tracked in a static list so ClearAll can remove them all. Each frame it grows in,
 * sinks before IceTime runs out, and refreshes IceSlow on every living player near its surface,
 * the owner and teammates included. IceSlow lasts only 0.1 seconds per refresh. Frozen handles a
 * direct hit: it zeroes movement, silences the player, recolours skin particles and adds glints. A
 * Harmony patch on HealthHandler.DoDamage ends Frozen once health actually drops.
 */
using System;
using System.Collections.Generic;
using LanroRex.Effects;
using TeltelinHazards.Buildup;
using ModdingUtils.MonoBehaviours;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LanroRex.Cards
{
    public class Iceberg : MonoBehaviour
    {
        /// <summary>
        /// A berg leaves this list when it expires on its own or through ClearAll.
        /// </summary>
        static readonly List<Iceberg> All = new List<Iceberg>();
        /// <summary>
        /// Growth lasts 0.25 seconds after creation, and sinking takes the last 0.4 seconds of
        /// IceTime.
        /// </summary>
        const float Rise = 0.25f;
        const float Sink = 0.4f;
        /// <summary>
        /// With no normal, the downward floor search reaches this far.
        /// </summary>
        const float FloorSearch = 12f;
        PolygonCollider2D _collider;
        SpriteRenderer _picture;
        float _age;

        /// <summary>
        /// Raises an iceberg on the struck surface, growing out along its normal and taking its layer.
        /// Without a normal it searches downward for a floor instead. Players and other icebergs are
        /// never stood on.
        /// </summary>
        internal static void Create(Vector2 at, Vector2 normal, Player owner)
        {
            int mask = Thrown.WallMask(owner);
            Vector2 center = at;
            // With a normal, the probe is a 1 unit ray into the surface along the reverse normal.
            // Without one, it is a 12 unit ray straight down.
            Vector2 up = normal.sqrMagnitude > 0.01f ? normal.normalized : Vector2.up;
            Vector2 down = normal.sqrMagnitude > 0.01f ? -up : Vector2.down;
            float length = normal.sqrMagnitude > 0.01f ? 1f : FloorSearch;
            int layer = LayerMask.NameToLayer("Default");
            float nearest = float.MaxValue;
            // The ray starts 0.3 back from the point so a surface it sits right on is still
            // crossed. The nearest valid hit wins.
            foreach (RaycastHit2D hit in Physics2D.RaycastAll(at - down * 0.3f, down, length, mask))
            {
                if (!hit || hit.distance <= 0f || hit.distance >= nearest || hit.collider.isTrigger)
                {
                    continue;
                }
                if (hit.transform.root.GetComponent<Player>() != null || hit.collider.GetComponentInParent<Iceberg>() != null)
                {
                    continue;
                }
                // In a floor search, a hit whose normal has y below 0.5 (more than 60° from
                // straight up) is rejected, so walls and ceilings are passed over.
                if (normal.sqrMagnitude <= 0.01f && hit.normal.y < 0.5f)
                {
                    continue;
                }
                nearest = hit.distance;
                center = hit.point;
                up = hit.normal;
                // The berg takes the layer of the collider it stands on. If nothing is hit, it
                // keeps Default and the original point and direction.
                layer = hit.collider.gameObject.layer;
            }

            GameObject host = new GameObject("Frost Grenade iceberg");
            // NameToLayer returns -1 for an unknown name, so this falls back to layer 0.
            host.layer = layer < 0 ? 0 : layer;
            // Set slightly into the surface.
            host.transform.position = center - up * 0.15f;
            // Turns local up to the surface normal. For example, a normal of (0,1) gives 90° - 90°
            // = 0, and a normal of (1,0) gives -90°.
            host.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(up.y, up.x) * Mathf.Rad2Deg - 90f);
            Iceberg iceberg = host.AddComponent<Iceberg>();
            iceberg._collider = host.AddComponent<PolygonCollider2D>();
            // The Outline's base lies on local y = 0, so the berg rises from the surface.
            iceberg._collider.points = FrostGrenade.Outline;

            Sprite sprite = CardArt.Sprite("iceberg");
            iceberg._picture = Sprites.Create("Iceberg picture", sprite, center, 1f, Color.white, 40);
            iceberg._picture.transform.SetParent(host.transform, false);
            // Centring the picture at half its height puts its bottom edge on the base line.
            iceberg._picture.transform.localPosition = new Vector3(0f, FrostGrenade.Height * 0.5f, 0f);
            iceberg._picture.transform.localScale = sprite != null
                ? new Vector3(FrostGrenade.Width / sprite.bounds.size.x, FrostGrenade.Height / sprite.bounds.size.y, 1f)
                : Vector3.one;
            // Starts flattened to 5% height. Update rescales it every frame from here.
            host.transform.localScale = new Vector3(FrostGrenade.Size, FrostGrenade.Size * 0.05f, 1f);
            All.Add(iceberg);
        }

        internal static void ClearAll()
        {
            // Entries whose objects were already destroyed are skipped before the list is emptied.
            foreach (Iceberg berg in All)
            {
                if (berg != null)
                {
                    Destroy(berg.gameObject);
                }
            }
            All.Clear();
        }

        void Update()
        {
            _age += Time.deltaTime;
            // At IceTime (6 seconds) the berg removes itself from All before being destroyed.
            if (_age >= FrostGrenade.IceTime)
            {
                All.Remove(this);
                Destroy(gameObject);
                return;
            }

            // Takes the smaller of growth and sinking. For example, at age 0.1, growth is
            // EaseOut(0.4) = 0.64 and sinking is 1, giving 0.64; at age 5.8, growth is 1 and
            // sinking is 0.2 / 0.4 = 0.5, giving 0.5. Height never drops below 5%.
            float rise = Mathf.Min(EaseOut(Mathf.Clamp01(_age / Rise)), Mathf.Clamp01((FrostGrenade.IceTime - _age) / Sink));
            transform.localScale = new Vector3(FrostGrenade.Size, FrostGrenade.Size * Mathf.Max(0.05f, rise), 1f);
            // A slow shimmer.
            float shimmer = 0.1f * Mathf.Max(0f, Mathf.Sin(Time.time * 2.5f));
            // The shimmer peaks at 0.1, so the tint moves at most 10% toward pale blue. It stays
            // white while the sine is negative.
            _picture.color = Color.Lerp(Color.white, new Color(0.85f, 0.95f, 1f), shimmer);

            if (PlayerManager.instance == null)
            {
                return;
            }
            foreach (Player player in PlayerManager.instance.players)
            {
                if (player == null || player.data.dead)
                {
                    continue;
                }
                Vector2 feet = player.transform.position;
                float on = DistanceTo(feet) - Thrown.BodyRadius(player);
                // Every living player within Nearby (1 unit) of the surface is slowed. The
                // distance runs from the transform position and subtracts the body radius.
                if (on <= FrostGrenade.Nearby)
                {
                    IceSlow.Apply(player);
                }
            }
        }

        /// <summary>
        /// Distance from a point to the berg's surface: zero inside it, to its outline otherwise.
        /// </summary>
        float DistanceTo(Vector2 pos)
        {
            // OverlapPoint uses the collider's world shape. Otherwise, each Outline edge,
            // including the closing edge from last to first, is turned into world space. The point
            // is projected onto it and clamped to the segment, and the smallest distance wins. For
            // example, for edge (0,0)→(2,0) and point (3,1), along clamps 1.5 to 1, giving √2.
            if (_collider.OverlapPoint(pos))
            {
                return 0f;
            }
            Vector2[] outline = FrostGrenade.Outline;
            float outside = float.MaxValue;
            for (int i = 0; i < outline.Length; i++)
            {
                Vector2 a = transform.TransformPoint(outline[i]);
                Vector2 edge = (Vector2) transform.TransformPoint(outline[(i + 1) % outline.Length]) - a;
                float along = edge.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(pos - a, edge) / edge.sqrMagnitude) : 0f;
                outside = Mathf.Min(outside, Vector2.Distance(pos, a + edge * along));
            }
            return outside;
        }

        static float EaseOut(float x)
        {
            // Starts fast and levels off. For example, 0.5 maps to 0.75, and 0 and 1 stay fixed.
            return 1f - (1f - x) * (1f - x);
        }
    }

    /// <summary>
    /// The standing note on someone slowed by an iceberg: reapplying while it is on just pushes the
    /// time out, and the engine removes it when the time is up.
    /// </summary>
    public class IceSlow : ReversibleEffect
    {
        float _timeLeft;

        public override void OnAwake()
        {
            characterStatModifiersModifier.movementSpeed_mult = FrostGrenade.SlowMultiplier;
            // Halves both movement speed and jump.
            characterStatModifiersModifier.jump_mult = FrostGrenade.JumpMultiplier;
        }

        public override void OnUpdate()
        {
            _timeLeft -= Time.deltaTime;
            if (_timeLeft <= 0f)
            {
                // Once the time runs out, the effect removes itself.
                Destroy();
            }
        }

        /// <summary>
        /// Keeps the slow on for a moment; it lapses soon after the player leaves the iceberg.
        /// </summary>
        public static void Apply(Player target)
        {
            IceSlow slow = target.gameObject.GetComponent<IceSlow>();
            if (slow == null)
            {
                slow = target.gameObject.AddComponent<IceSlow>();
            }
            // This sets the time rather than adding to it. The iceberg calls it every frame, so
            // the slow holds while the player is near and lapses about 0.1 seconds after they
            // leave.
            slow._timeLeft = 0.1f;
        }
    }

    /// <summary>
    /// Direct hit with Frost Grenade: frozen solid until taken damage. Uses the silence handler and
    /// zeroed movement to lock the player in place, recolours the player's skin particles to the ice
    /// palette for the duration and shows glints around them.
    /// </summary>
    public class Frozen : ReversibleEffect
    {
        static readonly Color IceLight = new Color(0.78f, 0.95f, 1f);
        static readonly Color IceDeep = new Color(0.45f, 0.75f, 0.95f);
        /// <summary>
        /// Original start colours are kept per particle system so OnOnDestroy can restore them.
        /// </summary>
        readonly List<(ParticleSystem ps, ParticleSystem.MinMaxGradient original)> _skins = new List<(ParticleSystem, ParticleSystem.MinMaxGradient)>();
        readonly SpriteRenderer[] _glints = new SpriteRenderer[5];
        float _timeLeft;
        float _age;
        bool _ended;

        public override void OnAwake()
        {
            // Zero movement speed, together with the silence added in Apply, keeps the player in
            // place.
            characterStatModifiersModifier.movementSpeed_mult = 0f;
            // A frozen player cannot jump either.
            characterStatModifiersModifier.jump_mult = 0f;
        }

        public override void OnStart()
        {
            // Passing true includes inactive children. Skins without a ParticleSystem are skipped.
            foreach (PlayerSkinParticle skin in GetComponentsInChildren<PlayerSkinParticle>(true))
            {
                ParticleSystem ps = skin.GetComponent<ParticleSystem>();
                if (ps == null)
                {
                    continue;
                }
                ParticleSystem.MainModule main = ps.main;
                _skins.Add((ps, main.startColor));
                main.startColor = new ParticleSystem.MinMaxGradient(IceLight, IceDeep);
                // Changing startColor only affects new particles, so the ones already alive are
                // recoloured directly.
                Recolor(ps, main.startColor);
            }

            for (int i = 0; i < _glints.Length; i++)
            {
                _glints[i] = Sprites.Create("Frozen glint", CardArt.Sprite("twinkle"), transform.position, 1f, Color.white, 10);
            }
        }

        static void Recolor(ParticleSystem ps, ParticleSystem.MinMaxGradient colors)
        {
            ParticleSystem.Particle[] particles = new ParticleSystem.Particle[ps.main.maxParticles];
            int count = ps.GetParticles(particles);
            for (int i = 0; i < count; i++)
            {
                // Each particle gets a random blend between the gradient's two colours.
                particles[i].startColor = colors.Evaluate(0f, UnityEngine.Random.value);
            }
            ps.SetParticles(particles, count);
        }

        public override void OnUpdate()
        {
            _timeLeft -= Time.deltaTime;
            _age += Time.deltaTime;
            // The freeze ends when time runs out, on death, or once ChainCC reports immunity.
            if (_timeLeft <= 0f || data.dead || ChainCC.Immune(player))
            {
                End();
                return;
            }

            float size = PlayerOverlay.Diameter(player);
            Vector3 at = transform.position;
            for (int i = 0; i < _glints.Length; i++)
            {
                SpriteRenderer glint = _glints[i];
                // Each glint has its own phase, so they pulse out of step between 0 and 1.
                float shimmer = Mathf.Abs(Mathf.Sin(Time.time * 5f + i * 1.7f));
                Vector3 offset;
                if (i < 2)
                {
                    // Two glints held at fixed spots on the body; the rest orbit around it.
                    offset = new Vector3(i == 0 ? -0.2f : 0.18f, i == 0 ? 0.22f : -0.12f, 0f) * size;
                }
                else
                {
                    float orbit = Time.time * 2.5f + i * 2.1f;
                    // Glints 2 to 4 circle at 0.6 of the overlay diameter, spaced 2.1 radians
                    // apart.
                    offset = new Vector3(Mathf.Cos(orbit), Mathf.Sin(orbit), 0f) * size * 0.6f;
                }
                glint.transform.position = at + offset;
                float width = glint.sprite != null ? glint.sprite.bounds.size.x : 1f;
                // Dividing by the sprite width makes each glint 0.25 or 0.3 of the diameter,
                // pulsing between 40% and 100% of that.
                glint.transform.localScale = Vector3.one * size * (i < 2 ? 0.25f : 0.3f) * (0.4f + 0.6f * shimmer) / width;
                glint.transform.rotation = Quaternion.Euler(0f, 0f, Time.time * 90f + i * 40f);
                // Glints fade in over the first 0.1 seconds.
                glint.color = new Color(1f, 1f, 1f, shimmer * Mathf.Clamp01(_age / 0.1f));
                PlayerOverlay.InFront(glint, player, 2);
            }
        }

        internal void End()
        {
            // Both OnUpdate and the damage patch can call End, and this guard makes it act only
            // once.
            if (_ended)
            {
                return;
            }
            _ended = true;
            // Lift the silence that held the player in place.
            if (data != null && !data.dead && data.isSilenced)
            {
                data.silenceHandler.StopSilence();
            }
            Destroy();
        }

        public override void OnOnDestroy()
        {
            // Systems destroyed along with the player are skipped. The rest get their original
            // colour back, on live particles too.
            foreach ((ParticleSystem ps, ParticleSystem.MinMaxGradient original) in _skins)
            {
                if (ps != null)
                {
                    ParticleSystem.MainModule main = ps.main;
                    main.startColor = original;
                    Recolor(ps, original);
                }
            }
            foreach (SpriteRenderer glint in _glints)
            {
                if (glint != null)
                {
                    Destroy(glint.gameObject);
                }
            }
        }

        public static void Apply(Player target, float seconds)
        {
            Frozen frozen = target.gameObject.GetComponent<Frozen>();
            if (frozen == null)
            {
                frozen = target.gameObject.AddComponent<Frozen>();
            }
            // Max keeps a shorter reapply from cutting the remaining time. Each call also adds
            // silence for the given seconds.
            frozen._timeLeft = Mathf.Max(frozen._timeLeft, seconds);
            target.data.silenceHandler.RPCA_AddSilence(seconds);
        }
    }

    /// <summary>
    /// Breaks the freeze the moment the player actually takes damage.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(HealthHandler), "DoDamage")]
    static class FrozenBreakPatch
    {
        static void Prefix(CharacterData ___data, out float __state)
        {
            // Saves health before the damage, or 0 when there is no data or the player is dead.
            __state = ___data != null && !___data.dead ? ___data.health : 0f;
        }

        static void Postfix(CharacterData ___data, float __state)
        {
            try
            {
                Frozen frozen = ___data != null ? ___data.GetComponent<Frozen>() : null;
                if (frozen == null)
                {
                    return;
                }
                // A DoDamage call that leaves health unchanged does not break the freeze.
                if (___data.health < __state)
                {
                    LanroRex.Log.LogInfo($"Frost Grenade: player {___data.player.playerID} took damage, the freeze breaks");
                    frozen.End();
                }
            }
            catch (Exception exception)
            {
                // The error is logged here so it does not escape into the game's DoDamage.
                LanroRex.Log.LogError($"Frozen break: {exception}");
            }
        }
    }
}
