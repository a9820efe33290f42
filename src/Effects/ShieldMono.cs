using System.Collections;
using System.Linq;
using HarmonyLib;
using LanroRex.Cards;
using LanroRex.Art;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;
using UnityEngine.UI;

namespace LanroRex.Effects
{
    /// <summary>
    /// A temporary golden shield: every hit is eaten by the shield first, so the real health stays untouched
    /// until the shield is gone.
    /// </summary>
    public class ShieldMono : MonoBehaviour
    {
        Player _player;
        float _shield;
        float _until = float.PositiveInfinity;
        [HideWhenVanished] SpriteRenderer _orb;
        static readonly Color Tint = new Color(1f, 0.88f, 0.5f);
        const int Motes = 4;
        [HideWhenVanished] readonly SpriteRenderer[] _motes = new SpriteRenderer[Motes];
        const float ShellHeight = 2.6f;
        const float ShellWidth = 2.03125f;
        float _flash;
        /// <summary>Seconds the orb has been on screen for, so it pops in only on a fresh shield.</summary>
        float _shown;
        bool _wasOn;
        bool _broken;
        Image _healthImage;
        [HideWhenVanished] Image _fill;
        /// <summary>Damage points the shield has left.</summary>
        public float Amount => _shield;

        /// <summary>When the shield last ate a hit.</summary>
        public float LastHit { get; private set; } = -999f;

        /// <summary>
        /// Returns the player's existing shield or adds one, so each player has at most one
        /// ShieldMono.
        /// </summary>
        public static ShieldMono Of(Player player)
        {
            var shield = player.GetComponent<ShieldMono>();
            return shield != null ? shield : player.gameObject.AddComponent<ShieldMono>();
        }

        void Awake()
        {
            _player = GetComponent<Player>();
            _orb = Sprites.Create("Shield shell", CardArt.Sprite(nameof(CardArtData.shieldorb)),
                transform.position, 1f, Color.clear, 6);
            _orb.enabled = false;
            for (var i = 0; i < Motes; i++)
            {
                _motes[i] = Sprites.Create("Shield spark", CardArt.Sprite(nameof(CardArtData.twinkle)),
                    transform.position, .3f, Color.clear, 7);
                _motes[i].enabled = false;
            }
        }

        public void AddTimed(float amount, float duration)
        {
            // An existing shield's expiry only ever moves later, never earlier. For example, a
            // shield lasting until 10 s given 3 s more at 5 s still ends at 10 s. A shield made by
            // TopUp has an infinite expiry and keeps it.
            _until = _shield > 0f ? Mathf.Max(_until, Time.time + duration) : Time.time + duration;
            _shield += amount;
        }

        /// <summary>Top the shield up towards a cap; a fresh shield made this way doesn't expire on its own.</summary>
        public void TopUp(float amount, float cap)
        {
            // Only an empty shield loses its deadline; a running timed shield keeps its expiry.
            if (_shield <= 0f) _until = float.PositiveInfinity;
            // Never lowers a shield already over the cap. For example, 30 with cap 20 stays 30,
            // while 10 plus 5 with cap 20 becomes 15.
            _shield = Mathf.Max(_shield, Mathf.Min(_shield + amount, cap));
        }

        public void Clear() => _shield = 0f;

        /// <summary>Feed in a hit; returns what's left for the player's own health bar.</summary>
        internal float Absorb(float damage)
        {
            // An empty shield, or a zero or negative hit, passes the value through unchanged.
            if (_shield <= 0f || damage <= 0f) return damage;
            var absorbed = Mathf.Min(_shield, damage);
            _flash = 1f;
            LastHit = Time.time;
            _shield -= absorbed;
            // Leftovers of 0.01 or less count as popped, so float dust can't keep the shield up.
            // _broken makes LateUpdate shatter it.
            if (_shield <= .01f)
            {
                _shield = 0f;
                _broken = true;
            }
            else Ripple();
            return damage - absorbed;
        }

        void Update()
        {
            // Expiry and death zero the shield without setting _broken, so it fades out instead of
            // shattering.
            if (_shield > 0f && (Time.time >= _until || _player.data.dead)) _shield = 0f;
        }

        void LateUpdate()
        {
            if (_player == null) return;
            // The shield keeps its amount while the player is dead or not playing; it just isn't
            // drawn.
            var on = _shield > 0f && !_player.data.dead && _player.data.isPlaying;
            // while it's dropping: on for most of it, flashing over the last second
            var blink = _until - Time.time > 1f ? 1f : .4f + .6f * Mathf.Abs(Mathf.Sin(Time.time * 12f));
            // Shatters only on the frame a popped shield stops showing, and never on death.
            if (_wasOn && !on && _broken && !_player.data.dead) Shatter();
            _broken = false; // if it vanished some other way than being popped, just fade away
            // count how long the shield has been showing; once it's gone, the next one pops in again from scratch
            _shown = on ? _wasOn ? _shown + Time.deltaTime : 0f : 0f;
            _wasOn = on;
            _flash = Mathf.Max(0f, _flash - Time.deltaTime * 4f);
            _orb.enabled = on;
            foreach (var mote in _motes) mote.enabled = on;
            if (on)
            {
                var size = transform.localScale.x;
                // Drives brightness only, from .45 when empty up to 1 once the shield is half of
                // max health. For example, 25 shield on 100 max gives .5, so .725.
                var scale = Mathf.Lerp(.45f, 1f, Mathf.Clamp01(_shield / Mathf.Max(1f, _player.data.maxHealth) / .5f));
                // pop in with a tiny overshoot when the shield has just appeared
                var pop = _shown < .25f ? Mathf.Min(1.15f, Mathf.Sin(Mathf.Clamp01(_shown / .25f) * Mathf.PI * .75f) / .707f) : 1f;
                var breathe = 1f + .025f * Mathf.Sin(Time.time * 3f) + .12f * _flash;
                var at = transform.position;
                // scale by the sprite's *actual* height, so nothing can drift out of the shell when its art
                // changes proportions
                var artHeight = _orb.sprite != null ? _orb.sprite.bounds.size.y : 1f;
                _orb.transform.position = at;
                // The division makes the orb ShellHeight times the player's scale tall whatever
                // the art's size. pop ends at exactly 1 when _shown reaches .25 s, since
                // sin(.75π)/.707 is about 1, so it settles without a jump.
                _orb.transform.localScale = Vector3.one * (size * ShellHeight * breathe * pop / artHeight);
                var flash = Color.Lerp(Tint, Color.white, _flash);
                var breath = .9f + .1f * Mathf.Sin(Time.time * 5f);
                _orb.color = new Color(flash.r, flash.g, flash.b,
                    Mathf.Min(1f, (.85f * scale * breath + .4f * _flash) * blink));
                var shellX = size * ShellWidth * .43f * breathe * pop;
                var shellY = size * ShellHeight * .43f * breathe * pop;
                for (var i = 0; i < Motes; i++)
                {
                    // Even motes turn one way and odd ones the other, each at its own speed and
                    // phase.
                    var angle = Time.time * (.9f + .35f * i) * (i % 2 == 0 ? 1f : -1f) + i * 1.7f;
                    var mote = _motes[i];
                    mote.transform.position = at + new Vector3(Mathf.Cos(angle) * shellX, Mathf.Sin(angle) * shellY, 0f);
                    var twinkle = .5f + .5f * Mathf.Sin(Time.time * (6f + i) + i);
                    mote.transform.localScale = Vector3.one * size * (.25f + .2f * twinkle);
                    mote.transform.rotation = Quaternion.Euler(0f, 0f, Time.time * 90f * (i % 2 == 0 ? 1f : -1f));
                    mote.color = new Color(1f, .97f, .85f, (.35f + .55f * twinkle) * scale * blink);
                }
            }
            PlaceBar(on, blink);
        }

        /// <summary>A ring of light that briefly grows out of (and fades behind) the shell when it soaks a hit,
        /// on its own little GameObject, so it never has to compete with the shell SpriteRenderer for its own
        /// alpha and colour every frame.</summary>
        void Ripple()
        {
            if (!isActiveAndEnabled) return;
            // The coroutine runs on the plugin instance, so destroying this component doesn't stop
            // it; RippleOut watches its transform instead.
            LanroRex.Instance.StartCoroutine(RippleOut(transform, transform.localScale.x));
        }

        static IEnumerator RippleOut(Transform follow, float size)
        {
            var ring = Sprites.Create("Shield ripple", Sprites.Ring, follow.position, 1f, Tint, 8);
            const float duration = .3f;
            // Ends early if the followed transform is destroyed; the ring is still destroyed after
            // the loop.
            for (var t = 0f; t < duration && follow != null; t += Time.deltaTime)
            {
                var k = t / duration;
                ring.transform.position = follow.position;
                ring.transform.localScale = new Vector3(ShellWidth, ShellHeight, 1f) * (size * (1f + .35f * k));
                ring.color = new Color(1f, .95f, .8f, .8f * (1f - k));
                yield return null;
            }
            Destroy(ring.gameObject);
        }

        /// <summary>A flash and a shower of shards when the shield is popped.</summary>
        void Shatter() => LanroRex.Instance.StartCoroutine(ShatterOut(transform.position, transform.localScale.x));

        /// <summary>
        /// The position is taken by value, so the shards stay where the shield broke even if the
        /// player moves on.
        /// </summary>
        static IEnumerator ShatterOut(Vector2 at, float size)
        {
            var art = CardArt.Sprite(nameof(CardArtData.shieldorb));
            var diameter = size * ShellHeight / (art != null ? art.bounds.size.y : 1f);
            var flash = Sprites.Create("Shield break flash", art, at, diameter, Color.white, 8);
            var shards = new System.Collections.Generic.List<(SpriteRenderer r, Vector2 vel, float spin)>();
            const int count = 12;
            for (var i = 0; i < count; i++)
            {
                var angle = (i + Random.Range(-.3f, .3f)) * Mathf.PI * 2f / count;
                var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                var start = at + new Vector2(dir.x * ShellWidth, dir.y * ShellHeight) * size * .43f;
                var shard = Sprites.Create("Shield shard", CardArt.Sprite(nameof(CardArtData.shard)),
                    start, Random.Range(.35f, .6f) * size, Tint, 8);
                shards.Add((shard, dir * Random.Range(6f, 11f), Random.Range(-720f, 720f)));
            }
            const float duration = .7f;
            for (var t = 0f; t < duration; t += Time.deltaTime)
            {
                var k = t / duration;
                flash.transform.localScale = Vector3.one * diameter * (1f + .3f * k);
                // The flash is gone after the first quarter of the effect, while the shards fly
                // for the whole of it.
                flash.color = new Color(1f, .95f, .8f, .8f * Mathf.Clamp01(1f - k * 4f));
                for (var i = 0; i < shards.Count; i++)
                {
                    var (r, vel, spin) = shards[i];
                    // A constant pull of 25 units/s² makes the shards arc down.
                    vel += Vector2.down * 25f * Time.deltaTime;
                    shards[i] = (r, vel, spin);
                    r.transform.position += (Vector3)(vel * Time.deltaTime);
                    r.transform.rotation = Quaternion.Euler(0f, 0f, spin * t);
                    r.color = new Color(Tint.r, Tint.g, Tint.b, 1f - k * k);
                }
                yield return null;
            }
            Destroy(flash.gameObject);
            foreach (var (r, _, _) in shards) Destroy(r.gameObject);
        }

        /// <summary>Factor this player's health bar is scaled by to make room for the shield.</summary>
        internal float BarScale => BarScaleOf(_player);

        /// <summary>The factor a player's health bar is scaled by, so the shield and the health already lost to
        /// the curse both fit into the bar. 1 when there is neither.</summary>
        internal static float BarScaleOf(Player player)
        {
            if (player == null || player.data == null) return 1f;
            var shield = player.GetComponent<ShieldMono>();
            var amount = shield != null ? shield._shield : 0f;
            var lost = CurseOfAgony.Lost(player);
            // Exactly 1 lets HealthBarShieldPatch leave the bar alone.
            if (amount <= 0f && lost <= 0f) return 1f;
            var maxHealth = Mathf.Max(1f, player.data.maxHealth);
            // The bar must fit the larger of max health plus curse losses, or health plus shield.
            // For example, 100 max, 80 health and 50 shield give 100/130, about .77.
            return maxHealth / Mathf.Max(maxHealth + lost, Mathf.Max(0f, player.data.health) + amount);
        }

        /// <summary>A tinted copy of the bar just behind the health fill, so the shield's share of the bar is
        /// gold. Made once the player's health bar is found.</summary>
        void PlaceBar(bool on, float alpha)
        {
            if (_healthImage == null)
            {
                var bar = GetComponentInChildren<HealthBar>(true);
                _healthImage = bar != null ? bar.hp : null;
            }
            if (_healthImage != null && _fill == null) _fill = MakeFill(_healthImage);
            if (_fill == null) return;
            // Stays hidden while the health bar itself is hidden.
            on = on && _healthImage.gameObject.activeInHierarchy;
            _fill.enabled = on;
            if (!on) return;
            var index = _healthImage.transform.GetSiblingIndex();
            var fillIndex = _fill.transform.GetSiblingIndex();
            // Keeps the gold fill one index below the health fill, so health draws over it. When
            // the fill sits above, moving it to the health's index pushes the health up one.
            if (fillIndex != index - 1) _fill.transform.SetSiblingIndex(fillIndex < index ? index - 1 : index);
            var maxHealth = Mathf.Max(1f, _player.data.maxHealth);
            // the health fill is scaled down by BarScale (see HealthBarShieldPatch), so the shield's share is too
            var fill = _shield / maxHealth * BarScale;
            // With 80/100 health and 50 shield scaled by .77, health fills .615 and gold reaches
            // 1. Only the part beyond the health shows.
            _fill.fillAmount = Mathf.Min(1f, Mathf.Clamp01(_healthImage.fillAmount) + fill);
            _fill.color = new Color(1f, 1f, 1f, alpha);
        }

        /// <summary>A full-size filled copy of a health bar image, under the same parent and disabled until
        /// shown.</summary>
        internal static Image MakeFill(Image hp, string name = "Shield bar fill")
        {
            var fill = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)fill.transform;
            var source = hp.rectTransform;
            rect.SetParent(source.parent, false);
            rect.anchorMin = source.anchorMin;
            rect.anchorMax = source.anchorMax;
            rect.pivot = source.pivot;
            rect.anchoredPosition = source.anchoredPosition;
            rect.sizeDelta = source.sizeDelta;
            rect.localRotation = source.localRotation;
            rect.localScale = source.localScale;
            var image = fill.AddComponent<Image>();
            image.sprite = hp.sprite;
            image.material = hp.material;
            image.type = Image.Type.Filled;
            image.fillMethod = hp.fillMethod;
            image.fillOrigin = hp.fillOrigin;
            image.preserveAspect = hp.preserveAspect;
            image.raycastTarget = false;
            image.enabled = false;
            // Taking the source's index puts the copy just behind it.
            rect.SetSiblingIndex(source.GetSiblingIndex());
            return image;
        }

        void OnDestroy()
        {
            // The orb and sparks are separate sprites, so they are destroyed with the component.
            foreach (var r in _motes.Append(_orb))
                if (r != null) Destroy(r.gameObject);
            if (_fill != null) Destroy(_fill.gameObject);
        }

        /// <summary>A fresh point means a fresh shield: clear anything left over from the last point.</summary>
        internal static System.Collections.IEnumerator OnPointStart(IGameModeHandler gm)
        {
            // Clear doesn't set _broken, so leftover shields vanish without a shatter.
            foreach (var shield in UnityEngine.Object.FindObjectsOfType<ShieldMono>()) shield.Clear();
            yield break;
        }

        /// <summary>Lets the shield eat a hit's damage before the health handler applies what's left.</summary>
        internal static void AbsorbHit(HealthHandler handler, ref Vector2 damage, bool ignoreBlock)
        {
            var shield = handler.GetComponent<ShieldMono>();
            var data = handler.GetComponent<CharacterData>();
            // Any of these leaves the damage untouched.
            if (shield == null || data == null || shield.Amount <= 0f || damage == Vector2.zero) return;
            // where the hit wouldn't reach this player's health anyway
            if (!data.isPlaying || data.dead || SoulHarvester.IsExecuting(data.player)
                || (data.block.IsBlocking() && !ignoreBlock) || handler.isRespawning) return;
            var pre = damage.magnitude;
            var left = shield.Absorb(pre);
            // Keeps the hit's direction and shrinks its length. For example, a hit of (30, 40) is
            // 50 long, so 20 shield leaves 30, which is (18, 24).
            damage = left > 0f ? damage * (left / pre) : Vector2.zero;
        }
    }

    [HarmonyPatch(typeof(HealthBar), "Update")]
    static class HealthBarShieldPatch
    {
        static void Postfix(HealthBar __instance)
        {
            var scale = ShieldMono.BarScaleOf(__instance.GetComponentInParent<Player>());
            // Only shrinks the bar, never grows it.
            if (scale >= 1f) return;
            // Both fills are scaled alike so they stay lined up.
            __instance.hp.fillAmount *= scale;
            __instance.white.fillAmount *= scale;
        }
    }

    // Keeps RoundsMod's stat calculator from rewriting the stats of this mod's cards.
    [HarmonyPatch]
    static class StatRevealCompat
    {
        static System.Reflection.MethodBase Target =>
            HarmonyLib.AccessTools.Method("RoundsMod.Patches.StatCalculator:ApplyRealStats")
            ?? HarmonyLib.AccessTools.Method("RoundsMod.StatCalculator:ApplyRealStats");

        /// <summary>
        /// When neither method exists the patch is skipped.
        /// </summary>
        static bool Prepare() => Target != null;

        static System.Reflection.MethodBase TargetMethod() => Target;

        /// <summary>
        /// Returning false skips the original only for cards with a ChaosCard component; null cards
        /// pass through.
        /// </summary>
        static bool Prefix(CardInfo card) => card == null || card.GetComponent<ChaosCard>() == null;
    }
}
