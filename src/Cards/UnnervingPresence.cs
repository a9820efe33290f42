using LanroRex.Art;
using Photon.Pun;
using System.Collections.Generic;
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards
{
    public class UnnervingPresence : ChaosCard
    {
        public static CardInfo Card;
        /// <summary>
        /// The silence test and the tendril test both use this radius. The aura sprites are drawn
        /// at twice it, as a diameter.
        /// </summary>
        public const float Radius = 5f;
        /// <summary>
        /// The pulse (0.3 s) outlasts the refresh interval (0.15 s), so an enemy who stays in range
        /// is re-silenced before the last pulse runs out. Silence can linger up to 0.3 s after they
        /// leave.
        /// </summary>
        public const float SilencePulse = .3f;
        public const float RefreshEvery = .15f;

        protected override string GetTitle()
        {
            return "Unnerving Presence";
        }

        protected override string GetDescription()
        {
            return "Your hits pull enemies toward you. Enemies near you are silenced.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<UnnervingPresenceArt>("Unnerving Presence art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Rare;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.EvilPurple;
        }

        protected override CardInfoStat[] CardStats()
        {
            return new[]
            {
                Stat("Hits", "Pull", true),
                Stat("Aura", "Silence", true),
                Stat("HP", "+50%", true),
                Stat("Knockback", "+150%", true),
            };
        }

        public static readonly Color Dread = new Color(0.45f, 0.15f, 0.6f);

        public override void SetupCard(
            CardInfo cardInfo,
            Gun gun,
            ApplyCardStats cardStats,
            CharacterStatModifiers statModifiers)
        {
            // These are multipliers on the base stats and match the card text: 1.5 health is +50%
            // and 2.5 knockback is +150%.
            statModifiers.health = 1.5f;
            gun.knockback = 2.5f;
        }

        public override void OnAddCard(
            Player player,
            Gun gun,
            GunAmmo gunAmmo,
            CharacterData data,
            HealthHandler health,
            Gravity gravity,
            Block block,
            CharacterStatModifiers characterStats)
        {
            player.gameObject.GetOrAddComponent<UnnervingPresenceMono>();
        }

        public override void OnRemoveCard(
            Player player,
            Gun gun,
            GunAmmo gunAmmo,
            CharacterData data,
            HealthHandler health,
            Gravity gravity,
            Block block,
            CharacterStatModifiers characterStats)
        {
            // Every copy shares the one component from GetOrAddComponent, so it only goes once
            // Count reports at most one copy left.
            if (Count(player, Card) <= 1)
            {
                Destroy(player.GetComponent<UnnervingPresenceMono>());
            }
        }
    }

    /// <summary>
    /// silences enemies who get close, and draws the aura around the player
    /// with a tendril to each enemy inside it
    /// </summary>
    public class UnnervingPresenceMono : MonoBehaviour
    {
        private Player _player;

        // a surface more than a field: a light shell around the card, with
        // dark tendrils curling outward off it up to each enemy inside it.
        // it reads as the edge of a shadow
        [HideWhenVanished]
        private SpriteRenderer _shade;

        [HideWhenVanished]
        private SpriteRenderer _edge;

        // the curling edge itself: two of the same flame, slightly scaled
        // apart so they never fall in step. plus a wave racing that front,
        // re-announcing it every WaveEvery seconds
        [HideWhenVanished]
        private SpriteRenderer _flameA;

        [HideWhenVanished]
        private SpriteRenderer _flameB;

        [HideWhenVanished]
        private SpriteRenderer _wave;

        // spent dust lifting off the edge, not a ring sitting around it:
        // each aims at a random patch of it then drifts and shrinks while its
        // light fades, so the aura reads as a cloud being shed rather than an
        // orbiting ring
        [HideWhenVanished]
        private SpriteRenderer[] _wisps;

        private Wisp[] _wispState;

        private float _nextRefresh;

        private struct Wisp
        {
            public float angle;
            public float born;
            public float life;
            public float spin;
            public float size;
        }

        private static readonly Color Light = new Color(.75f, .35f, 1f);
        private static readonly Color Dark = new Color(.12f, .02f, .2f);

        /// <summary>
        /// This is static so that every tendril of every player shares one material.
        /// </summary>
        private static Material _lineMaterial;

        // one tendril per enemy, kept here and reused rather than spawning a
        // new one each frame
        [HideWhenVanished]
        private readonly Dictionary<Player, LineRenderer> _tendrils =
            new Dictionary<Player, LineRenderer>();

        private bool Active =>
            _player != null && !_player.data.dead && _player.data.isPlaying;

        private void Start()
        {
            _player = GetComponent<Player>();

            // The sprites span the full diameter, matching the r * 2 scales set in LateUpdate.
            const float radius = UnnervingPresence.Radius * 2f;

            _shade = Sprites.Create(
                "Unnerving aura shade", Glow,
                transform.position, radius, Color.clear, 3);
            _edge = Sprites.Create(
                "Unnerving aura edge", Thin,
                transform.position, radius, Color.clear, 4);

            // two of the same flame image scaled just apart, so their fronts
            // are never at the same radius
            _flameA = Sprites.Create(
                "Unnerving aura flame", Flame,
                transform.position, radius, Color.clear, 4);
            _flameB = Sprites.Create(
                "Unnerving aura flame", Flame,
                transform.position, radius * .985f, Color.clear, 4);
            _wave = Sprites.Create(
                "Unnerving aura wave", Thin,
                transform.position, radius, Color.clear, 4);

            _wisps = new SpriteRenderer[WispCount];
            _wispState = new Wisp[WispCount];
            // A wisp born up to 2 s back can already be past a life of 1.4 to 2.4 s. That wisp is
            // simply replaced on the first frame.
            for (int i = 0; i < WispCount; i++)
            {
                _wisps[i] = Sprites.Create(
                    "Unnerving aura wisp", Soft,
                    transform.position, 1f, Color.clear, 5);

                // staggered start, so they do not all begin billowing together
                _wispState[i] = NewWisp(Time.time - Random.value * 2f);
            }
        }

        private static Wisp NewWisp(float born)
        {
            return new Wisp
            {
                angle = Random.value * Mathf.PI * 2f,
                born = born,
                life = Random.Range(1.4f, 2.4f),

                // random speed and direction, so no two wisps trace the same
                // spiral and it reads as noise rather than a pattern
                spin = Random.Range(.6f, 1.4f) * (Random.value < .5f ? 1f : -1f),

                size = Random.Range(.5f, 1.1f),
            };
        }

        private void Update()
        {
            // This throttles the silence to one send per 0.15 s instead of one per frame.
            if (!Active || Time.time < _nextRefresh)
            {
                return;
            }

            _nextRefresh = Time.time + UnnervingPresence.RefreshEvery;

            Vector2 pos = transform.position;
            foreach (Player other in PlayerManager.instance.players)
            {
                // Only the client that owns an enemy sends that enemy's silence, so each enemy
                // gets one RPC per refresh rather than one from every client.
                if (other == null || other == _player
                    || other.teamID == _player.teamID
                    || other.data.dead || !other.data.isPlaying
                    || !other.data.view.IsMine)
                {
                    continue;
                }

                if (Vector2.Distance(pos, other.transform.position) > UnnervingPresence.Radius)
                {
                    continue;
                }

                // RpcTarget.All applies the silence on every client, the sender included.
                other.data.view.RPC(
                    "RPCA_AddSilence",
                    RpcTarget.All,
                    UnnervingPresence.SilencePulse);
            }
        }

        private const int WispCount = 16;

        // how often the advancing front re-announces itself, and how long
        // each wave keeps going for: it has to finish and vanish before the
        // next one starts
        private const float WaveEvery = 1.3f;
        /// <summary>
        /// A 0.9 s wave inside a 1.3 s cycle leaves 0.4 s with no wave at all before the next one
        /// starts.
        /// </summary>
        private const float WaveTime = .9f;

        private void LateUpdate()
        {
            // This is also null once the sprite's object has been destroyed, since Unity objects
            // then compare equal to null.
            if (_shade == null)
            {
                return;
            }

            bool on = Active;
            foreach (SpriteRenderer part in new[] { _shade, _edge, _flameA, _flameB, _wave })
            {
                part.enabled = on;
            }

            foreach (SpriteRenderer wisp in _wisps)
            {
                wisp.enabled = on;
            }

            Vector3 at = transform.position;
            const float r = UnnervingPresence.Radius;
            float now = Time.time;

            if (on)
            {
                // Pulse runs between 0 and 1, with one full cycle about every 2.86 s.
                float pulse = .5f + .5f * Mathf.Sin(now * 2.2f);

                foreach (SpriteRenderer sr in new[] { _shade, _edge, _flameA, _flameB, _wave })
                {
                    sr.transform.position = at;
                }

                Color dread = UnnervingPresence.Dread;

                // a dark spot under a flaming edge, so the edge is what reads
                // against a busy background rather than the whole disc
                _shade.color = new Color(
                    Dark.r, Dark.g, Dark.b, .35f + .1f * pulse);

                _edge.color = new Color(
                    Light.r, Light.g, Light.b, .35f + .25f * pulse);

                // the same flame drawn twice at near-equal scale, spun against
                // each other and breathing in and out at different rates like a
                // live flame
                _flameA.transform.rotation =
                    Quaternion.Euler(0f, 0f, now * 25f);
                _flameB.transform.rotation =
                    Quaternion.Euler(0f, 0f, -now * 38f);
                _flameA.transform.localScale = Vector3.one
                    * r * 2f * (1f + .008f * Mathf.Sin(now * 3.1f));
                _flameB.transform.localScale = Vector3.one
                    * r * 2f * (.985f + .008f * Mathf.Sin(now * 4.3f + 1f));

                _flameA.color = new Color(dread.r, dread.g, dread.b, .55f);
                _flameB.color = new Color(
                    Light.r, Light.g, Light.b, .3f + .15f * pulse);

                // the front: a ring that starts at the edge and contracts
                // inward, a ring of light walking in rather than the whole
                // aura breathing at once
                float phase = Mathf.Repeat(now, WaveEvery) / WaveTime;
                // Phase climbs from 0 to about 1.44 over each cycle, and past 1 the wave is
                // hidden. At 0.45 s, phase is 0.5, the diameter is r * 2 * 0.8125 = 8.125 and
                // alpha is 0.45.
                if (phase < 1f)
                {
                    _wave.transform.localScale = Vector3.one
                        * r * 2f * Mathf.Lerp(1f, .25f, phase * phase);
                    _wave.color = new Color(
                        Light.r, Light.g, Light.b,
                        .45f * Mathf.Sin(phase * Mathf.PI));
                }
                else
                {
                    _wave.color = Color.clear;
                }

                for (int i = 0; i < WispCount; i++)
                {
                    Wisp wisp = _wispState[i];
                    float age = (now - wisp.born) / wisp.life;

                    // a wisp gets one life, then a fresh one takes its slot
                    // rather than the same speck getting reused and visibly
                    // repeating a pattern
                    if (age >= 1f)
                    {
                        wisp = _wispState[i] = NewWisp(now);
                        age = 0f;
                    }

                    // starts on the edge and drifts in toward the centre as
                    // it thins
                    float dist = r * Mathf.Lerp(1f, .15f, age * age);
                    // The distance is r * Lerp(1, .15, age²). Halfway through its life a wisp sits
                    // about 3.94 units out, and over a full life it turns spin * 2.2 radians.
                    float angle = wisp.angle + wisp.spin * age * 2.2f;
                    SpriteRenderer sr = _wisps[i];
                    sr.transform.position = at
                        + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f)
                        * dist;
                    sr.transform.localScale = Vector3.one
                        * wisp.size * Mathf.Lerp(1.2f, .4f, age);
                    // Every third wisp uses the light colour and the rest use the dread colour.
                    Color color = i % 3 == 0 ? Light : dread;
                    // Alpha is zero at both birth and death, so a slot changing to a new wisp is
                    // never visible.
                    sr.color = new Color(
                        color.r, color.g, color.b,
                        Mathf.Sin(age * Mathf.PI) * .7f);
                }
            }

            // This runs even while the aura is off, so tendrils already made get switched off
            // rather than left drawn.
            UpdateTendrils(on, at, r, now);
        }

        private void UpdateTendrils(
            bool on, Vector3 center, float r, float time)
        {
            // one tendril per enemy currently within the aura, so it follows
            // who is standing there now
            foreach (Player other in PlayerManager.instance.players)
            {
                if (other == null || other == _player)
                {
                    continue;
                }

                // Unlike the silence, this test has no ownership check, so every client draws
                // tendrils to every enemy in range.
                bool drawn = on && other.teamID != _player.teamID
                    && !other.data.dead && other.data.isPlaying
                    && Vector2.Distance(center, other.transform.position) <= r;

                LineRenderer tendril;
                // The tendril stays null when none has been made for this player yet.
                _tendrils.TryGetValue(other, out tendril);

                if (!drawn)
                {
                    if (tendril != null)
                    {
                        tendril.enabled = false;
                    }

                    continue;
                }

                if (tendril == null)
                {
                    tendril = new GameObject("Unnerving tendril")
                        .AddComponent<LineRenderer>();
                    // material is borrowed once off a plain SpriteRenderer
                    // rather than hand-written shaders
                    tendril.material = LineMaterial;
                    // The position count must match the loop below, where the p / 11 step lands
                    // the last of the 12 points exactly on the target.
                    tendril.positionCount = 12;

                    tendril.sortingOrder = 5;

                    // sized so they read as something subtle rather than a
                    // solid band
                    tendril.startWidth = .35f;
                    tendril.endWidth = .08f;
                    _tendrils[other] = tendril;
                }

                tendril.enabled = true;

                Vector2 from = center;
                Vector2 to = other.transform.position;
                Vector2 across = Vector2.Perpendicular(
                    (to - from).normalized);

                for (int p = 0; p < 12; p++)
                {
                    float along = p / 11f;

                    // a bend that fades to nothing at both ends, so the ends
                    // still land exactly on the two players rather than the
                    // whole thing arcing off course in the middle; out of
                    // phase per tendril so they aren't all swaying together
                    float sway = Mathf.Sin(
                        along * 9f - time * 7f + other.playerID)
                        * .35f * Mathf.Sin(along * Mathf.PI);

                    tendril.SetPosition(p,
                        (Vector2.Lerp(from, to, along) + across * sway));
                }

                // a slow dim-bright shimmer, not a flicker, so it reads as
                // something ongoing rather than an error
                float glow = .5f + .5f * Mathf.Sin(time * 6f + other.playerID);
                tendril.startColor =
                    new Color(Dark.r, Dark.g, Dark.b, .75f);
                tendril.endColor =
                    new Color(Light.r, Light.g, Light.b, .4f + .3f * glow);
            }
        }

        private void OnDisable()
        {
            // enabled by LateUpdate directly, which does not run while this object
            // is off, so a card taken off (or the character dying) while the
            // effect was up would leave it drawn with nothing left to turn it back off
            foreach (SpriteRenderer r in new[] { _shade, _edge, _flameA, _flameB, _wave })
            {
                if (r != null)
                {
                    r.enabled = false;
                }
            }

            // _wisps is only filled in Start, so it can still be null if the object is turned off
            // before then.
            foreach (SpriteRenderer wisp in _wisps ?? new SpriteRenderer[0])
            {
                if (wisp != null)
                {
                    wisp.enabled = false;
                }
            }

            foreach (LineRenderer tendril in _tendrils.Values)
            {
                if (tendril != null)
                {
                    tendril.enabled = false;
                }
            }
        }

        private void OnDestroy()
        {
            // these live on their own objects, so they must be destroyed
            // explicitly or they linger in the scene forever
            foreach (SpriteRenderer r in new[] { _shade, _edge, _flameA, _flameB, _wave })
            {
                if (r != null)
                {
                    Destroy(r.gameObject);
                }
            }

            foreach (SpriteRenderer wisp in _wisps ?? new SpriteRenderer[0])
            {
                if (wisp != null)
                {
                    Destroy(wisp.gameObject);
                }
            }

            foreach (LineRenderer tendril in _tendrils.Values)
            {
                if (tendril != null)
                {
                    Destroy(tendril.gameObject);
                }
            }
        }

        private static Material LineMaterial
        {
            get
            {
                if (_lineMaterial != null)
                {
                    return _lineMaterial;
                }

                // a throwaway sprite just to borrow its default material
                GameObject probe = new GameObject("material probe");
                _lineMaterial = probe
                    .AddComponent<SpriteRenderer>().sharedMaterial;
                // The borrowed material is shared rather than an instance, so destroying the probe
                // leaves it usable for every tendril.
                Destroy(probe);

                return _lineMaterial;
            }
        }

        private static Sprite _glow;
        private static Sprite _flame;
        private static Sprite _soft;
        private static Sprite _thin;

        // soft, so the wisps dissolve out rather than cutting off hard
        private static Sprite Soft => _soft ?? (_soft = Sprites.Generate(
            64,
            (d, angle) => d > 1f ? 0f : (1f - d) * (1f - d)));

        private static Sprite Thin => _thin ?? (_thin = Sprites.ThinRing(.025f));

        // thick at the outer edge of what counts as this aura and thinning in
        // toward the card. the angle isn't used, it is the same all the way
        // round
        private static Sprite Glow => _glow ?? (_glow = Sprites.Generate(128, (d, angle) =>
            d > 1f ? 0f : Mathf.Lerp(.25f, 1f, d * d * d) * Mathf.Clamp01((1f - d) * 20f)));

        // a thin band just inside an outer edge that wavers a little with
        // the angle, stopping short of the very outermost radius
        private static Sprite Flame => _flame ?? (_flame = Sprites.Generate(512, (d, angle) =>
        {
            // Strand wavers between 0.955 and 0.995. The 1.3 here only shifts the phase of the
            // second ripple.
            float strand = .975f + .02f *
                (.6f * Mathf.Sin(angle * 9f) + .4f * Mathf.Sin(angle * 23f + 1.3f));

            // The band ramps from 0 to 1 between d = 0.94 and d = 0.965, so the flame shows from
            // there out to the strand.
            float band = Mathf.Clamp01((d - .94f) * 40f);
            return band * Mathf.Clamp01((strand - d) * 60f);
        }));
    }

    // a hit from someone holding this card sends its target toward the
    // shooter instead of away
    [HarmonyLib.HarmonyPatch]
    internal static class UnnervingPresencePullPatch
    {
        private static Player _puller;

        [HarmonyLib.HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
        [HarmonyLib.HarmonyPrefix]
        private static void DoHitPrefix(
            ProjectileHit __instance, out Player __state)
        {
            // The previous puller is saved here so the finalizer can restore it afterwards, which
            // also covers a hit that arrives inside another hit.
            __state = _puller;
            Player shooter = __instance.ownPlayer;
            if (shooter != null && UnnervingPresence.Card != null
                && ChaosCard.Count(shooter, UnnervingPresence.Card) > 0)
            {
                // The puller is set only for the length of RPCA_DoHit, so only the force coming
                // from that hit is turned.
                _puller = shooter;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
        [HarmonyLib.HarmonyFinalizer]
        private static void DoHitFinalizer(Player __state)
        {
            // Finalizers run even when the hit throws, so a puller never stays set beyond its hit.
            _puller = __state;
        }

        [HarmonyLib.HarmonyPatch(typeof(HealthHandler), "CallTakeForce")]
        [HarmonyLib.HarmonyPrefix]
        private static void ForcePrefix(
            HealthHandler __instance, ref Vector2 force)
        {
            // A zero force has no strength to redirect, so it is left at zero.
            if (_puller == null || force == Vector2.zero)
            {
                return;
            }

            Player target = __instance.GetComponent<Player>();
            if (target == null || target == _puller)
            {
                return;
            }

            Vector2 toward = (Vector2)_puller.transform.position
                - (Vector2)target.transform.position;
            // When shooter and target are almost on top of each other there is no direction to
            // pull in, so the force is left as it was.
            if (toward.sqrMagnitude < .0001f)
            {
                return;
            }

            // Only the direction changes and the strength is kept. A force of (10, 0) with the
            // shooter straight above becomes (0, 10).
            force = toward.normalized * force.magnitude;
        }
    }
}
