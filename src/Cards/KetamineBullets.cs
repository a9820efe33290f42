using System.Collections.Generic;
using LanroRex.Effects;
using ModdingUtils.AIMinion.Extensions;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Cards
{
    /// <summary>Hits can trip the target for 2 seconds: their screen warps, spins and glows in kaleidoscope.
    /// A trip on yourself works the same: your own view warps and rolls.</summary>
    public class KetamineBullets : ChaosCard
    {
        /// <summary>
        /// Compared against by Count in TryTrip and KetamineHitPatch.
        /// </summary>
        public static CardInfo Card;

        /// <summary>Chance of tripping the target, per copy of the card and hit.</summary>
        public const float Chance = 0.25f;

        /// <summary>How long the trip lasts.</summary>
        public const float TripTime = 2f;

        /// <summary>Seconds a tripped player is immune to further tripping once the trip ends.</summary>
        public const float Immunity = 4f;

        /// <summary>
        /// Copy i rolls with salt 77 + 100·i (77, 177, 277 and so on), so the copies never share a
        /// roll off the same seed.
        /// </summary>
        internal const int Salt = 77;

        /// <summary>
        /// Maps playerID to the Time.time from which tripping is allowed again. Entries are only
        /// ever overwritten, never removed. An entry whose time has passed blocks nothing.
        /// </summary>
        private static readonly Dictionary<int, float> ImmuneUntil = new Dictionary<int, float>();

        protected override string GetTitle()
        {
            return "Ketamine Bullets";
        }

        protected override string GetDescription()
        {
            return "Your hits have a 25% chance to make the target trip for 2s: "
                + "their view warps and spins. Yours too, if you hit yourself.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<Art.KetamineBulletsArt>("Ketamine Bullets art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Uncommon;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.MagicPink;
        }

        protected override CardInfoStat[] CardStats()
        {
            return new CardInfoStat[]
            {
                // The flashy bonus comes first; its costs trail far behind.
                ChaosCard.Stat("Trip on hit", "25%", positive: true),
                ChaosCard.Stat("Ammo", "+4", positive: true),
                ChaosCard.Stat("ATKSPD", "+50%", positive: true),
                ChaosCard.Stat("Damage", "-25%", positive: false),
            };
        }

        public override void SetupCard(
            CardInfo cardInfo,
            Gun gun,
            ApplyCardStats cardStats,
            CharacterStatModifiers statModifiers)
        {
            gun.ammo = 4;
            // 0.6666667 is 1/1.5, matching the +50% attack speed the card lists.
            gun.attackSpeed = 0.6666667f;
            gun.damage = 0.75f; // -25%
        }

        internal static void TryTrip(Player shooter, Player target, float seed)
        {
            int copies = Count(shooter, Card);

            // A target already tripping is neither tripped again nor extended. The trip ends on
            // its own after TripTime.
            if (copies == 0 || target.data.dead || target.GetComponent<KetamineTrip>() != null)
            {
                return;
            }

            // Immunity counts from the trip's start: 2 s of trip plus 4 s. A target tripped at
            // t=10 can trip again from t=16.
            if (ImmuneUntil.TryGetValue(target.playerID, out float until) && Time.time < until)
            {
                return;
            }

            // Each copy rolls its own die off the bullet's seed, so everyone agrees on the result.
            bool tripped = false;

            // With n copies the chance is 1 − 0.75ⁿ: 25% for one, 43.75% for two, about 57.8% for
            // three.
            for (int i = 0; i < copies && !tripped; i++)
            {
                tripped = SharedRandom.Roll(seed, Salt + (100 * i)) < Chance;
            }

            if (!tripped)
            {
                return;
            }

            LanroRex.Log.LogInfo($"Ketamine Bullets: player {target.playerID} trips for {TripTime}s");
            // Uses game time, so immunity follows the time scale, unlike the unscaled screen
            // effect.
            ImmuneUntil[target.playerID] = Time.time + TripTime + Immunity;
            // Every client runs this with the same seed and reaches the same result, so each one
            // adds its own KetamineTrip.
            target.gameObject.AddComponent<KetamineTrip>();
        }
    }

    /// <summary>Everything a trip shows on the player: a pulsing halo above the head and four orbs circling it
    /// in shifting colours, plus the screen effect on the tripped player's own client.</summary>
    public class KetamineTrip : MonoBehaviour
    {
        private Player _player;
        private float _age;

        [HideWhenVanished]
        private SpriteRenderer _halo;

        [HideWhenVanished]
        private readonly SpriteRenderer[] _orbs = new SpriteRenderer[4];

        private void Start()
        {
            _player = GetComponent<Player>();

            // Sized every frame to a flattened glow capsule floating above the head.
            _halo = Sprites.Create("Ketamine halo", Sprites.Ring, transform.position, 1f, Color.white, 96);

            for (int i = 0; i < _orbs.Length; i++)
            {
                // Unit size: the orb's own world size is its texture's world size times localScale.
                _orbs[i] = Sprites.Create("Ketamine orb", CardArt.Sprite("orb"), transform.position, 1f, Color.white, 96);
            }

            // The screen effect belongs to the player themselves where the player is a human. AI minions
            // (ModdingUtils) get the visual effect but never the screen one.
            if (_player.data.view.IsMine && !_player.data.GetAdditionalData().isAIMinion)
            {
                KetamineScreen.Show(KetamineBullets.TripTime);
            }
        }

        private void Update()
        {
            _age += Time.deltaTime;

            // Death ends the trip early, and OnDestroy then removes the halo and orbs.
            if (_age >= KetamineBullets.TripTime || _player.data.dead)
            {
                Destroy(this);
                return;
            }

            // A short ramp in and out so the trip never snaps.
            float ramp = Mathf.Min(Mathf.Clamp01(_age / 0.2f), Mathf.Clamp01((KetamineBullets.TripTime - _age) / 0.3f));
            // The ramp rises over the first 0.2 s and falls over the last 0.3 s. At age 1.85 there
            // are 0.15 s left, so it is 0.5.
            float diameter = PlayerOverlay.Diameter(_player);
            Vector3 head = transform.position + (Vector3.up * diameter * 0.75f);

            // Halo: a flattened capsule bobbing above the head, hue drifting, squash and tilt pulsing.
            Color hue = Color.HSVToRGB(Mathf.Repeat(Time.time * 0.8f, 1f), 0.7f, 1f);

            // The halo sways ±8% of the diameter sideways, and its height pulses ±20% at 7 rad/s.
            _halo.transform.position = head + (Vector3.right * Mathf.Sin(Time.time * 3f) * 0.08f * diameter);
            _halo.transform.localScale = new Vector3(
                0.9f * diameter,
                0.3f * diameter * (1f + (0.2f * Mathf.Sin(Time.time * 7f))),
                1f);

            // Tilts up to 12 degrees either way.
            _halo.transform.rotation = Quaternion.Euler(0f, 0f, 12f * Mathf.Sin(Time.time * 4f));
            _halo.color = new Color(hue.r, hue.g, hue.b, 0.9f * ramp);

            // Four orbs circling at slightly different speeds and radii, each in its own hue.
            for (int i = 0; i < _orbs.Length; i++)
            {
                // Orb i turns at 1.5 + 0.4·i rad/s (1.5, 1.9, 2.3, 2.7) and starts a quarter turn
                // after the previous one.
                float angle = (Time.time * (1.5f + (0.4f * i))) + (i * Mathf.PI * 0.5f);
                // The radius swings between 0.6 and 0.9 diameters. The vertical path uses 1.3
                // times the angle and 0.7 of the radius, so the orbs trace loops rather than
                // circles.
                float radius = diameter * (0.75f + (0.15f * Mathf.Sin((Time.time * 2.3f) + i)));

                _orbs[i].transform.position = transform.position + new Vector3(
                    Mathf.Cos(angle) * radius,
                    Mathf.Sin(angle * 1.3f) * radius * 0.7f,
                    0f);

                // Orbs read about diameter/3 wide whatever their own sprite's world size.
                float sprite = _orbs[i].sprite != null ? _orbs[i].sprite.bounds.size.x : 1f;

                // Example: a diameter of 2 and a sprite 0.5 wide give a scale of 1.2 and an orb
                // 0.6 wide. A missing sprite counts as 1 wide.
                _orbs[i].transform.localScale = Vector3.one * (0.3f * diameter / sprite);

                // The hues sit a quarter of the wheel apart, so no two orbs share a colour.
                Color orb = Color.HSVToRGB(Mathf.Repeat((Time.time * 0.5f) + (i * 0.25f), 1f), 0.6f, 1f);
                _orbs[i].color = new Color(orb.r, orb.g, orb.b, 0.8f * ramp);
            }
        }

        private void OnDestroy()
        {
            if (_halo != null)
            {
                Destroy(_halo.gameObject);
            }

            foreach (SpriteRenderer orb in _orbs)
            {
                if (orb != null)
                {
                    Destroy(orb.gameObject);
                }
            }
        }
    }

    /// <summary>The trip itself: a colour-shifting kaleidoscope wash over the whole screen, a pulsing
    /// vignette at the edge, and the camera rolling like a sloop.
    /// The overlay is our own screen-space canvas.</summary>
    public class KetamineScreen : MonoBehaviour
    {
        /// <summary>
        /// One overlay per client, made on the first Show and kept across scene loads.
        /// </summary>
        private static KetamineScreen _instance;

        private Image _wash;

        private Image _edge;

        private float _until;
        private float _since;                 // Unscaled time the current run of trips started
        private Quaternion _baseRotation;     // The camera's own roll, restored once the trip is over
        private bool _rolling;                // _baseRotation has been captured this run of trips

        /// <summary>
        /// A call during an active trip extends it rather than starting a second one.
        /// </summary>
        public static void Show(float seconds)
        {
            if (_instance == null)
            {
                GameObject host = new GameObject("LanroRex ketamine");
                DontDestroyOnLoad(host);

                Canvas canvas = host.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 31990; // Above the game's UI

                _instance = host.AddComponent<KetamineScreen>();
                _instance._wash = MakeImage(host.transform, Sprites.Square);
                _instance._edge = MakeImage(
                    host.transform,
                    Sprites.Generate(128, (r, angle) => Mathf.SmoothStep(0f, 1f, (r - 0.5f) / 0.9f)));
            }

            float now = Time.unscaledTime;

            // A fresh run (nothing active) eases in; an extended one keeps easing from its own start.
            if (now >= _instance._until)
            {
                _instance._since = now;
            }

            // Max, so a shorter Show never cuts an active trip short. Example: with _until at 5,
            // Show(2) at time 4 gives 6.
            _instance._until = Mathf.Max(_instance._until, now + seconds);
        }

        private static Image MakeImage(Transform parent, Sprite sprite)
        {
            GameObject go = new GameObject("Layer", typeof(RectTransform));
            go.transform.SetParent(parent, false);

            Image image = go.AddComponent<Image>();

            CardArt.Stretch(image.rectTransform);
            image.sprite = sprite;
            // With raycastTarget off, the overlay never catches clicks meant for the UI beneath.
            image.raycastTarget = false;
            // Hidden until LateUpdate has a trip to show.
            image.enabled = false;

            return image;
        }

        private void LateUpdate()
        {
            // Unscaled: the wash must keep tripping even during a pick, and never depends on Unity's time scale.
            float now = Time.unscaledTime;
            float remaining = _until - now;
            Camera cam = MainCam.instance != null ? MainCam.instance.cam : null;

            if (remaining <= 0f)
            {
                // Once the trip is over, both layers hide and the camera gets back the roll
                // captured at the start of the run. The next run captures afresh.
                _wash.enabled = _edge.enabled = false;

                if (_rolling && cam != null)
                {
                    cam.transform.rotation = _baseRotation;
                }

                _rolling = false;
                return;
            }

            float age = now - _since;
            // Eases in over 0.3 s and out over the last 0.4 s of the whole run, extensions
            // included.
            float ramp = Mathf.Min(Mathf.Clamp01(age / 0.3f), Mathf.Clamp01(remaining / 0.4f));

            // Full-screen kaleidoscope: a slowly shifting rainbow over the whole view.
            Color wash = Color.HSVToRGB(Mathf.Repeat(age * 0.35f, 1f), 0.8f, 1f);

            _wash.enabled = true;
            // Wash alpha pulses between 0.08 and 0.24, scaled by the ramp.
            _wash.color = new Color(wash.r, wash.g, wash.b, (0.16f + (0.08f * Mathf.Sin(age * 5f))) * ramp);

            // Vignette: a gradient layer in the opposite hue, pulsing in size.
            Color edge = Color.HSVToRGB(Mathf.Repeat((age * 0.35f) + 0.5f, 1f), 0.6f, 0.25f);

            _edge.enabled = true;
            // Vignette alpha pulses between 0.3 and 0.8, and its scale between 1.05 and 1.25.
            _edge.color = new Color(edge.r, edge.g, edge.b, (0.55f + (0.25f * Mathf.Sin(age * 3.1f))) * ramp);
            _edge.rectTransform.localScale = Vector3.one * (1.15f + (0.1f * Mathf.Sin(age * 2.2f)));

            // Rolling like a sloop: the camera rocks around its own axis.
            if (cam != null)
            {
                if (!_rolling)
                {
                    // Captured once per run, so each frame's roll is applied to the same base and
                    // never adds to the previous frame's tilt.
                    _baseRotation = cam.transform.rotation;
                    _rolling = true;
                }

                // Two sines combined: at most 13 degrees either way at full ramp.
                float roll = ((9f * Mathf.Sin(age * 1.7f)) + (4f * Mathf.Sin(age * 4.3f))) * ramp;

                cam.transform.rotation = _baseRotation * Quaternion.Euler(0f, 0f, roll);
            }
        }
    }

    /// <summary>Rolls a trip for every unblocked hit by our bullets on an enemy or on ourselves. The bullet's
    /// seed drives the roll, so every client gets the same result.</summary>
    [HarmonyLib.HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.RPCA_DoHit))]
    internal static class KetamineHitPatch
    {
        private static void Postfix(ProjectileHit __instance, int viewID, bool wasBlocked)
        {
            Player shooter = __instance.ownPlayer;

            // Blocked hits, and hits whose viewID is −1, roll nothing.
            if (shooter == null || wasBlocked || viewID == -1 || ChaosCard.Count(shooter, KetamineBullets.Card) == 0)
            {
                return;
            }

            // Without a BulletSeed there is no shared value to roll on, so no trip is attempted.
            var seed = __instance.GetComponent<Effects.BulletSeed>();
            PhotonView view = PhotonNetwork.GetPhotonView(viewID);
            Player target = view != null ? view.GetComponent<Player>() : null;

            // Teammates are never tripped. The shooter always can be.
            if (seed != null && target != null && (target == shooter || target.teamID != shooter.teamID))
            {
                KetamineBullets.TryTrip(shooter, target, seed.Seed);
            }
        }
    }
}
