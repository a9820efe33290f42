using System;
using TeltelinHazards.Buildup;
using ModdingUtils.MonoBehaviours;
using TMPro;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>
    /// A thrown shell that flies under gravity while its picture spins, and stops on the first wall or
    /// player it meets. It uses the same hit masks as the owner's gun.
    /// </summary>
    public class FlashbangProjectile : MonoBehaviour
    {
        /// <summary>
        /// For this long after the throw the owner is not struck by their own shell.
        /// </summary>
        const float OwnerGrace = 0.2f;

        /// <summary>
        /// Radius of the circle swept along each step to find players.
        /// </summary>
        const float PlayerSweep = 0.45f;
        /// <summary>
        /// Init replaces this default only with a positive sweep, so zero or a negative value keeps
        /// 0.45.
        /// </summary>
        float _sweep = PlayerSweep;

        /// <summary>
        /// How long it flies before it stops on its own.
        /// </summary>
        float _maxFlight = Flashbang.MaxFlight;

        public Player Owner { get; private set; }
        public string Key { get; private set; }
        public Vector2 Velocity => _velocity;
        Transform _picture;
        int _mask;
        int _playerMask;
        Vector2 _velocity;
        float _gravity;
        float _age;
        float _spin;
        float _angle;
        bool _stopped;
        Action<FlashbangProjectile, Vector2> _bang;

        /// <summary>
        /// Sets the shell flying. A positive sweep or maxFlight replaces the default.
        /// </summary>
        public void Init(Player owner, Transform picture, Vector2 velocity, float gravity, string key, int seed,
            Action<FlashbangProjectile, Vector2> bang, float sweep = 0f, float maxFlight = 0f)
        {
            Owner = owner;
            if (sweep > 0f)
            {
                _sweep = sweep;
            }
            if (maxFlight > 0f)
            {
                _maxFlight = maxFlight;
            }

            _bang = bang;
            Key = key;
            _picture = picture;
            _velocity = velocity;
            _gravity = gravity;
            // The spin direction comes from the seed's parity at 720 degrees a second, so clients
            // given the same seed turn the picture the same way. For example, seed 3 spins at
            // -720.
            _spin = (seed % 2 == 0 ? 1f : -1f) * 720f;

            Gun gun = owner.data.weaponHandler.gun;
            GameObject shot = gun != null && gun.projectiles != null && gun.projectiles.Length > 0 ? gun.projectiles[0].objectToSpawn : null;
            RayCastTrail trail = shot != null ? shot.GetComponent<RayCastTrail>() : null;
            // If the gun has no shot carrying a RayCastTrail, both masks fall back to -5.
            _mask = trail != null ? (int) trail.mask : -5;
            _playerMask = trail != null ? (int) trail.playerMask : -5;
            Face();
        }

        /// <summary>
        /// The body faces along the path; the picture turns with its own spin.
        /// </summary>
        void Face()
        {
            // LookRotation needs a real direction, so at near zero speed the body keeps its last
            // heading.
            if (_velocity.sqrMagnitude > 0.0001f)
            {
                transform.rotation = Quaternion.LookRotation(_velocity, Vector3.forward);
            }
            _picture.rotation = Quaternion.Euler(0f, 0f, _angle);
        }

        void Update()
        {
            _age += Time.deltaTime;
            // Only the owner's client reports the bang. On other clients the shell just stops and
            // waits to be removed.
            bool mine = Owner != null && Owner.data.view.IsMine;
            if (_stopped)
            {
                // A stopped shell lingers until three seconds past maxFlight (5 s of age with the
                // default), then removes itself if nothing else has.
                if (_age > _maxFlight + 3f)
                {
                    Destroy(gameObject);
                }
                return;
            }

            Vector2 from = transform.position;
            // Velocity is updated before the step, so this frame's gravity already bends this
            // frame's path.
            _velocity += Vector2.down * _gravity * Time.deltaTime;
            Vector2 to = from + _velocity * Time.deltaTime;
            transform.position = to;
            _angle += _spin * Time.deltaTime;
            Face();

            // On a hit the shell is set back to the contact point instead of the step's end.
            if (TryHit(from, to, out Vector2 end))
            {
                transform.position = end;
                Stop(mine, end);
            }
            else if (_age >= _maxFlight)
            {
                Stop(mine, to);
            }
        }

        void Stop(bool mine, Vector2 at)
        {
            // Set first, so later frames never move the shell or bang again.
            _stopped = true;
            if (mine)
            {
                _bang(this, at);
            }
        }

        /// <summary>
        /// Walls are found with a ray along the step, players with a circle swept along it. The owner is
        /// passed over just after the throw, and a surface that lets shots through is ignored.
        /// </summary>
        bool TryHit(Vector2 from, Vector2 to, out Vector2 point)
        {
            point = to;
            Vector2 delta = to - from;
            float length = delta.magnitude;
            // A zero step, as with a zero deltaTime, casts nothing.
            if (length <= 0f)
            {
                return false;
            }

            // One best distance is shared across both arrays, so the nearest wall or player wins.
            float best = float.MaxValue;
            RaycastHit2D[] walls = Physics2D.RaycastAll(from, delta, length, _mask);
            RaycastHit2D[] players = Physics2D.CircleCastAll(from, _sweep, delta, length, _playerMask);
            foreach (RaycastHit2D[] hits in new[] { walls, players })
            {
                foreach (RaycastHit2D hit in hits)
                {
                    // Hits on the shell's own hierarchy are skipped, as is any hit no nearer than
                    // the best so far.
                    if (!hit || hit.transform.root == transform.root || hit.distance >= best)
                    {
                        continue;
                    }

                    Player player = hit.transform.root.GetComponent<Player>();
                    if (player != null && player == Owner && _age < OwnerGrace)
                    {
                        continue;
                    }

                    ProjectileHitSurface surface = hit.collider.GetComponent<ProjectileHitSurface>();
                    // A surface that reports the shot need not stop is flown through as if absent.
                    if (surface != null && surface.HitSurface(new HitInfo
                        {
                            point = hit.point,
                            normal = hit.normal,
                            transform = hit.transform,
                            collider = hit.collider,
                            rigidbody = hit.rigidbody
                        }, gameObject) == ProjectileHitSurface.HasToStop.DoesNotHaveToStop)
                    {
                        continue;
                    }

                    best = hit.distance;
                    point = hit.point;
                }
            }
            return best < float.MaxValue;
        }
    }

    /// <summary>
    /// The slow on someone a bang caught: a reversible effect that removes itself when its time runs out.
    /// </summary>
    public class FlashbangSlow : ReversibleEffect
    {
        float _timeLeft;

        public override void OnAwake()
        {
            // Halves movement speed for as long as the component lives.
            characterStatModifiersModifier.movementSpeed_mult = Flashbang.SlowMultiplier;
        }

        public override void OnUpdate()
        {
            _timeLeft -= Time.deltaTime;
            if (_timeLeft <= 0f)
            {
                Destroy();
            }
        }

        /// <summary>
        /// Slows the target for at least the given seconds.
        /// </summary>
        public static void Apply(Player target, float seconds)
        {
            FlashbangSlow slow = target.gameObject.GetComponent<FlashbangSlow>();
            if (slow == null)
            {
                slow = target.gameObject.AddComponent<FlashbangSlow>();
            }
            // Max keeps a shorter later bang from cutting a longer slow short: with 2 s left,
            // Apply(1) keeps 2.
            slow._timeLeft = Mathf.Max(slow._timeLeft, seconds);
        }
    }

    /// <summary>
    /// The whiteout: one overlay canvas with a white image covering the screen, sorted over everything
    /// else. A bang raises it for a time, a later bang extends it, and End fades it out.
    /// </summary>
    public class Whiteout : MonoBehaviour
    {
        static Whiteout _instance;
        UnityEngine.UI.Image _image;

        /// <summary>
        /// Slightly off white.
        /// </summary>
        public static readonly Color Soft = new Color(0.86f, 0.86f, 0.83f);

        /// <summary>
        /// How long the flash takes to come up and to go, in real time.
        /// </summary>
        const float FadeIn = 0.08f;
        const float FadeOut = 0.3f;
        float _since;
        float _until;

        /// <summary>
        /// Holds the screen white for the given seconds, in real time. The fade in only restarts once
        /// the previous flash is over.
        /// </summary>
        public static void Show(float seconds)
        {
            if (_instance == null)
            {
                GameObject host = new GameObject("LanroRex whiteout");
                // Kept across scene loads so the single instance stays valid.
                DontDestroyOnLoad(host);
                Canvas canvas = host.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // The high sorting order draws it over canvases with lower ones.
                canvas.sortingOrder = 32000;
                UnityEngine.UI.Image image = new GameObject("White", typeof(RectTransform)).AddComponent<UnityEngine.UI.Image>();
                image.transform.SetParent(host.transform, false);
                CardArt.Stretch(image.rectTransform);
                // It is not a raycast target, so it never catches clicks meant for UI beneath it.
                image.raycastTarget = false;
                _instance = host.AddComponent<Whiteout>();
                _instance._image = image;
            }

            // Unscaled time, so a slowed timeScale neither stretches nor freezes the flash.
            float now = Time.unscaledTime;
            if (now >= _instance._until)
            {
                _instance._since = now;
            }
            // Max means a shorter later flash never shortens one already running.
            _instance._until = Mathf.Max(_instance._until, now + seconds);
        }

        public static void End()
        {
            if (_instance != null)
            {
                // Caps the remaining time at the 0.3 s fade-out, so the flash falls from full to
                // nothing over that span. A flash already ending sooner is left alone.
                _instance._until = Mathf.Min(_instance._until, Time.unscaledTime + 0.3f);
            }
        }

        void Update()
        {
            float now = Time.unscaledTime;
            float left = _until - now;
            // Hidden once its time is up, so a zero-alpha image is not drawn.
            _image.enabled = left > 0f;
            // Strength is the lower of the rise and the fall. At 0.04 s in with 1 s left it is
            // min(0.5, 1) = 0.5; with 0.15 s left after a full rise it is also 0.5.
            float strength = Mathf.Min(Mathf.Clamp01((now - _since) / FadeIn), Mathf.Clamp01(left / FadeOut));
            _image.color = new Color(Soft.r, Soft.g, Soft.b, strength);
        }
    }
}
