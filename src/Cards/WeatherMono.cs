/*
 * Drives one weather event for an owning player. Init sizes it from the current map, then Update
 * fades in a banner and a tint and, after ItRainsItPours.StartDelay, either spawns falling acid
 * drops or raises a lava sheet. Touch marks local non-owner players as burning. Burn turns that
 * into periodic damage RPCs plus an RPC that pauses regeneration on every client through the
 * WeatherNoRegen Harmony patch, and FixedUpdate makes players under the lava surface float through
 * LavaFloat. In the sandbox the event restarts itself on a cycle.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LanroRex.Art;
using MapsExt.Utils;
using ModdingUtils.MonoBehaviours;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnboundLib.Utils;
using UnityEngine;

namespace LanroRex.Cards;

/// <summary>
/// The weather of "It rains, it pours": acid rain burns players with no solid cover above
/// them, while rising lava burns the players inside it and holds them afloat.
/// </summary>
public class WeatherMono : MonoBehaviour
{
    /// <summary>
    /// Drops spawned per world unit of map width per second; on the 71.12-unit fallback map that is
    /// about 114 drops a second.
    /// </summary>
    private const float DropsPerUnit = 1.6f;
    private const float DropSpeed = 38f;
    private const float SandboxCycle = 22f;
    private const float NoRegenAfterTick = 0.5f;

    private Player _owner;
    private bool _lava;
    private float _age;
    private Vector2 _center;
    private float _halfWidth;
    private float _halfHeight;
    private TextMesh _banner;
    private SpriteRenderer _tint;
    private SpriteRenderer _lavaBody;
    private SpriteRenderer _lavaSurface;
    /// <summary>
    /// Fractional drops carried over between frames, so short frames still average the right rate.
    /// </summary>
    private float _dropDebt;
    private readonly List<SpriteRenderer> _bubbles = new List<SpriteRenderer>();
    /// <summary>
    /// Time.time at which each player stops burning; refreshed every frame they stay exposed, while
    /// _sinceTick keeps their leftover tick time.
    /// </summary>
    private readonly Dictionary<Player, float> _burnUntil = new Dictionary<Player, float>();
    private readonly Dictionary<Player, float> _sinceTick = new Dictionary<Player, float>();

    public Player Owner => _owner;

    private float Bottom => _center.y - _halfHeight;

    private float Top => _center.y + _halfHeight;

    public void Init(Player owner, bool lava)
    {
        _owner = owner;
        _lava = lava;
        Vector2 map = MapSize();
        _center = Vector2.zero;
        _halfWidth = map.x / 2f;
        _halfHeight = map.y / 2f;

        Color tint = lava ? ItRainsItPours.Lava : ItRainsItPours.Acid;
        _banner = WorldText.Create("It rains, it pours banner",
            Loc.T(lava ? "It pours!" : "It rains!"), BannerSpot(), tint, 0.2f, 101);
        _tint = Sprites.Create("It rains, it pours tint", Sprites.Square, _center, 1f,
            new Color(tint.r, tint.g, tint.b, 0f), 1);
        // 2.4 times the half sizes is 1.2 times the map, so the tint overhangs the map's edges.
        _tint.transform.localScale = new Vector3(_halfWidth * 2.4f, _halfHeight * 2.4f, 1f);

        if (lava)
        {
            _lavaBody = Sprites.Create("Lava", Sprites.Square, _center, 1f,
                new Color(0.9f, 0.25f, 0.03f, 0.78f), 70);
            _lavaSurface = Sprites.Create("Lava surface", Sprites.Square, _center, 1f,
                new Color(1f, 0.7f, 0.15f, 0.95f), 71);
            for (int i = 0; i < 14; i++)
            {
                _bubbles.Add(Sprites.Create("Lava bubble", Sprites.Circle, _center, 0.6f,
                    new Color(1f, 0.8f, 0.3f, 0.9f), 72));
            }
        }
        // Places the lava below the floor before the first Update; for rain the call returns at
        // once.
        UpdateLava();
    }

    private void OnDestroy()
    {
        // Lava sprites are never created for rain and any sprite may already be gone, hence the
        // null checks.
        foreach (SpriteRenderer s in new[] { _tint, _lavaBody, _lavaSurface })
        {
            if (s != null)
            {
                Destroy(s.gameObject);
            }
        }
        foreach (SpriteRenderer b in _bubbles)
        {
            if (b != null)
            {
                Destroy(b.gameObject);
            }
        }
        if (_banner != null)
        {
            Destroy(_banner.gameObject);
        }
    }

    /// <summary>Size of the current custom map in world units, with a default fallback.</summary>
    internal static Vector2 MapSize()
    {
        try
        {
            MapsExt.CustomMap map = MapsExt.MapManagerExtensions.GetCurrentCustomMap(MapManager.instance);
            if (map != null)
            {
                return map.Settings.MapSize.ScreenToWorldUnits();
            }
        }
        catch (Exception e)
        {
            LanroRex.Log.LogWarning("It rains, it pours: no map size (" + e.Message + ")");
        }
        return new Vector2(71.12f, 40f);
    }

    private static Vector3 BannerSpot()
    {
        Camera cam = Camera.main;
        if (cam == null || !cam.orthographic)
        {
            return new Vector3(0f, 11f, 0f);
        }
        Vector3 camPos = cam.transform.position;
        // Places the banner 55% of the way from the camera's centre to its top edge.
        return new Vector3(camPos.x, camPos.y + cam.orthographicSize * 0.55f, 0f);
    }

    /// <summary>Rises from beneath the floor, up to 70% of the map's height.</summary>
    private float LavaLevel
    {
        get
        {
            // Worked example: a map 40 units high has Bottom -20, so the lava starts at -21. If
            // LavaTop is 0.7, it stops rising at -20 + 40 × 0.7 = 8.
            float rising = Mathf.Max(0f, _age - ItRainsItPours.StartDelay) * ItRainsItPours.LavaRiseSpeed;
            return Mathf.Min(Bottom - 1f + rising, Bottom + _halfHeight * 2f * ItRainsItPours.LavaTop);
        }
    }

    private bool Started => _age >= ItRainsItPours.StartDelay;

    private void Update()
    {
        if (_owner == null)
        {
            Destroy(gameObject);
            return;
        }
        _age += Time.deltaTime;
        if (TestTools.InSandbox)
        {
            if (ChaosCard.Count(_owner, ItRainsItPours.Card) <= 0)
            {
                Destroy(gameObject);
                return;
            }
            // In the sandbox the weather starts over; lava first gets time to reach its full height.
            float cycle = _lava
                ? Mathf.Max(SandboxCycle, ItRainsItPours.StartDelay + _halfHeight * 2f * ItRainsItPours.LavaTop / ItRainsItPours.LavaRiseSpeed + 5f)
                : SandboxCycle;
            // For lava the cycle lasts at least StartDelay plus the full rise time plus 5 seconds;
            // rain uses the plain 22 seconds. When it ends, StartNext is called for the owner and
            // this instance destroys itself.
            if (_age >= cycle)
            {
                ItRainsItPours.StartNext(_owner);
                Destroy(gameObject);
                return;
            }
        }

        // big shouted banner, fading away once the weather begins
        if (_banner != null)
        {
            // Fade is 1 until StartDelay, then falls to 0 over half a second. After that the
            // banner is destroyed and the null check skips this block.
            float fade = 1f - Mathf.Clamp01((_age - ItRainsItPours.StartDelay) / 0.5f);
            _banner.transform.position = BannerSpot();
            Color c = _banner.color;
            _banner.color = new Color(c.r, c.g, c.b, fade);
            if (fade <= 0f)
            {
                Destroy(_banner.gameObject);
            }
        }
        Color t = _tint.color;
        _tint.color = new Color(t.r, t.g, t.b, Started ? 0.07f : 0.07f * _age / ItRainsItPours.StartDelay);

        if (_lava)
        {
            // Lava is drawn even before Started; LavaLevel stays one unit under Bottom until then.
            UpdateLava();
        }
        else if (Started)
        {
            Rain();
        }
        if (Started)
        {
            Touch();
        }
        // Burn runs every frame outside the Started check, so recorded burns keep ticking and
        // expire on time.
        Burn();
    }

    /// <summary>Where the lava body and surface sit right now.</summary>
    private void UpdateLava()
    {
        if (!_lava)
        {
            return;
        }
        float level = LavaLevel;
        // The body stretches from three units below the map bottom up to the lava level, never
        // thinner than 0.01.
        float deckY = Bottom - 3f; // bottom edge of the lava body
        float width = _halfWidth * 2.4f;
        _lavaBody.transform.position = new Vector3(_center.x, (level + deckY) / 2f, 0f);
        _lavaBody.transform.localScale = new Vector3(width, Mathf.Max(0.01f, level - deckY), 1f);
        _lavaSurface.transform.position = new Vector3(_center.x, level, 0f);
        _lavaSurface.transform.localScale = new Vector3(width, 0.35f + 0.08f * Mathf.Sin(_age * 5f), 1f);
        for (int i = 0; i < _bubbles.Count; i++)
        {
            // Operator precedence makes this 1.1 + ((i × 0.37) % 0.9), so periods lie in [1.1,
            // 2.0). For example, bubble 3 has 1.1 + (1.11 % 0.9) = 1.31 seconds.
            float period = 1.1f + i * 0.37f % 0.9f;
            float t = Mathf.Repeat(_age / period + i * 0.61f, 1f);
            // The whole-cycle count shifts x by 0.27 of the width each cycle, so a bubble
            // reappears somewhere new after every rise.
            float bx = _center.x - _halfWidth + Mathf.Repeat(i * 0.383f + Mathf.Floor(_age / period + i * 0.61f) * 0.27f, 1f) * _halfWidth * 2f;
            SpriteRenderer b = _bubbles[i];
            // Each bubble rises 0.9 units from 0.6 below the surface, swelling to its largest
            // halfway and fading as t reaches 1.
            b.transform.position = new Vector3(bx, level - 0.6f + t * 0.9f, 0f);
            b.transform.localScale = Vector3.one * (0.3f + 0.4f * Mathf.Sin(t * Mathf.PI));
            b.color = new Color(1f, 0.8f, 0.3f, 0.9f * (1f - t));
        }
    }

    /// <summary>Spawns acid drops across the map's width; each falls to the first solid
    /// surface below it and splashes there.</summary>
    private void Rain()
    {
        _dropDebt += DropsPerUnit * _halfWidth * 2f * Time.deltaTime;
        while (_dropDebt >= 1f)
        {
            _dropDebt -= 1f;
            float sx = _center.x + UnityEngine.Random.Range(-_halfWidth, _halfWidth);
            Vector2 from = new Vector2(sx, Top + UnityEngine.Random.Range(0.5f, 4f));
            // With no solid surface in the way, a drop falls to two units below the map.
            float stopY = Bottom - 2f;
            if (FirstSolid(from, Vector2.down, from.y - stopY, out RaycastHit2D hit))
            {
                stopY = hit.point.y;
            }
            Transform drop = Sprites.Create("Acid drop", Sprites.Square, from, 1f,
                new Color(ItRainsItPours.Acid.r, ItRainsItPours.Acid.g, ItRainsItPours.Acid.b, 0.65f), 50)
                .transform;
            drop.localScale = new Vector3(0.09f, 0.8f, 1f);
            drop.gameObject.AddComponent<AcidDrop>().Init(stopY, DropSpeed);
        }
    }

    /// <summary>Marks local players other than the owner as burning while they are in the
    /// lava, or in the rain with no solid cover above them.</summary>
    private void Touch()
    {
        float level = LavaLevel;
        foreach (Player other in PlayerManager.instance.players)
        {
            // Only players whose view is local to this client are checked, so each client judges
            // its own players, and the owner is never marked.
            if (other == _owner || !other.data.view.IsMine || other.data.dead || !other.data.isPlaying)
            {
                continue;
            }
            // Half the player's x scale serves as their half-height: the feet for the lava test
            // and the top of the head for the cover test.
            float feet = other.transform.localScale.x * 0.5f;
            bool inCloud = _lava
                ? other.transform.position.y - feet < level
                : !FirstSolid(other.transform.position + Vector3.up * feet, Vector2.up,
                    Top + 5f - other.transform.position.y, out _);
            if (inCloud)
            {
                // Exposure keeps a player burning for BurnLinger seconds after the last frame they
                // were exposed.
                _burnUntil[other] = Time.time + ItRainsItPours.BurnLinger;
            }
        }
    }

    /// <summary>
    /// Burning players lose a share of their max health every tick, and their regeneration
    /// is paused on every client.
    /// </summary>
    private void Burn()
    {
        float fraction = _lava ? ItRainsItPours.LavaPerSecond : ItRainsItPours.AcidPerSecond;
        // Iterates over a copy of the keys because entries are removed and rewritten inside the
        // loop.
        foreach (Player player in new List<Player>(_burnUntil.Keys))
        {
            // Destroyed or dead players and expired burns drop both dictionary entries, so a later
            // burn starts its tick timer from zero.
            if (player == null || player.data.dead || Time.time >= _burnUntil[player])
            {
                _burnUntil.Remove(player);
                _sinceTick.Remove(player);
                continue;
            }
            _sinceTick.TryGetValue(player, out float since);
            since += Time.deltaTime;
            // Several ticks may fire in one long frame; the remainder carries over in _sinceTick.
            while (since >= ItRainsItPours.Tick)
            {
                since -= ItRainsItPours.Tick;
                // Example: with 100 max health, a fraction of 0.05 per second and a 0.25 s tick,
                // each tick deals 1.25.
                float amount = player.data.maxHealth * fraction * ItRainsItPours.Tick;
                // Lava erupts upward and burns from below; the acid falls on top.
                Vector2 direction = _lava ? Vector2.up : Vector2.down;
                // The damage vector's length is the amount. It is sent to all clients with the hit
                // position and the owner's id.
                player.data.view.RPC("RPCA_SendTakeDamage", RpcTarget.All,
                    direction * amount, (Vector2)player.transform.position, true, _owner.playerID);
                NetworkingManager.RPC(typeof(WeatherMono), nameof(RPCA_NoRegen), player.playerID, NoRegenAfterTick);
            }
            _sinceTick[player] = since;
        }
    }

    /// <summary>Pauses the player's health regeneration for the given seconds.</summary>
    [UnboundRPC]
    public static void RPCA_NoRegen(int playerId, float seconds)
    {
        Player player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
        if (player != null)
        {
            WeatherNoRegen.Block(player, seconds);
        }
    }

    /// <summary>
    /// Players inside the lava float in it.
    /// </summary>
    private void FixedUpdate()
    {
        if (!_lava || !Started || _owner == null)
        {
            return;
        }
        float level = LavaLevel;
        // Unlike Touch, every living player is checked, not only local ones; LavaFloat.Touch
        // applies the upward impulse only to locally owned players.
        foreach (Player other in PlayerManager.instance.players)
        {
            if (other.data.dead || !other.data.isPlaying ||
                other.transform.position.y - other.transform.localScale.x * 0.5f >= level)
            {
                continue;
            }
            LavaFloat.Touch(other);
        }
    }

    /// <summary>
    /// Nearest solid collider hit along a ray. Triggers, the "BackgroundObject" layer,
    /// players and bullets are skipped.
    /// </summary>
    internal static bool FirstSolid(Vector2 from, Vector2 dir, float distance, out RaycastHit2D nearest)
    {
        nearest = default;
        bool found = false;
        int background = LayerMask.NameToLayer("BackgroundObject");
        RaycastHit2D[] hits = Physics2D.RaycastAll(from, dir, Mathf.Max(0.01f, distance));
        foreach (RaycastHit2D hit in hits)
        {
            Collider2D collider = hit.collider;
            if (collider == null || collider.isTrigger || collider.gameObject.layer == background
                || collider.GetComponentInParent<Player>() != null
                || collider.GetComponentInParent<ProjectileHit>() != null)
            {
                continue;
            }
            if (!found || hit.distance < nearest.distance)
            {
                nearest = hit;
                found = true;
            }
        }
        return found;
    }
}

/// <summary>One falling drop; splashes where it lands.</summary>
public class AcidDrop : MonoBehaviour
{
    private float _stop;
    private float _speed;
    private float _splash = -1f;
    private SpriteRenderer _sprite;

    public void Init(float stop, float speed)
    {
        _stop = stop;
        _speed = speed;
        _sprite = GetComponent<SpriteRenderer>();
    }

    private void Update()
    {
        if (_splash >= 0f)
        {
            _splash += Time.deltaTime;
            // The splash lasts 0.2 seconds, widening from 0.3 to 0.7 and fading from 0.6 alpha to
            // nothing.
            float t = _splash / 0.2f;
            if (t >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            transform.localScale = new Vector3(0.3f + 0.4f * t, 0.12f, 1f);
            Color c = _sprite.color;
            _sprite.color = new Color(c.r, c.g, c.b, 0.6f * (1f - t));
            return;
        }
        Vector3 p = transform.position;
        p.y -= _speed * Time.deltaTime;
        // Clamped to the stop height so a long frame never draws the drop below its landing point.
        if (p.y <= _stop)
        {
            p.y = _stop;
            _splash = 0f;
        }
        transform.position = p;
    }
}

/// <summary>
/// Holds a player up in the lava: weaker jumps, slower movement and no gravity, lasting
/// as long as the lava keeps touching them. Holding jump keeps pushing them up.
/// </summary>
[DisallowMultipleComponent]
public class LavaFloat : ReversibleEffect
{
    /// <summary>
    /// Fixed steps left before the effect ends without a fresh Touch.
    /// </summary>
    private int _ticksLeft = 2;

    public static void Touch(Player p)
    {
        LavaFloat effect = p.gameObject.GetComponent<LavaFloat>() ?? p.gameObject.AddComponent<LavaFloat>();
        effect._ticksLeft = 2;
        p.data.currentJumps = p.data.jumps;
        if (p.data.view.IsMine)
        {
            // Reads the private mass field of the player's velocity component by reflection, so
            // the upward impulse of 0.15 × mass scales with the player's mass.
            float mass = (float)Traverse.Create(p.data.playerVel).Field("mass").GetValue();
            p.data.healthHandler.CallTakeForce(Vector2.up * 0.15f * mass, ForceMode2D.Impulse, false, false, 0f);
        }
    }

    public override void OnStart()
    {
        characterStatModifiersModifier.jump_mult = 0.2f;
        characterStatModifiersModifier.movementSpeed_mult = 0.7f;
        // Gravity is neutralised twice: its multiplier is set to zero and the Gravity component is
        // disabled.
        gravityModifier.gravityForce_mult = 0f;
        Gravity gravity = player.GetComponent<Gravity>();
        if (gravity != null)
        {
            gravity.enabled = false;
        }
        ApplyModifiers();
    }

    public override void OnFixedUpdate()
    {
        if (player == null)
        {
            return;
        }
        _ticksLeft--;
        // Touched at 2, the effect survives two fixed steps without renewal and is destroyed on
        // the third.
        if (_ticksLeft < 0)
        {
            Destroy();
            return;
        }
        // Holding jump fires a jump every fixed step, pushing the player up through the lava.
        if (player.data.view.IsMine && player.data.playerActions != null && player.data.playerActions.Jump.IsPressed)
        {
            player.data.jump.Jump(false, 1f);
        }
    }

    public override void OnOnDestroy()
    {
        Gravity gravity = player != null ? player.GetComponent<Gravity>() : null;
        if (gravity != null)
        {
            gravity.enabled = true;
        }
        if (data != null)
        {
            data.currentJumps = data.jumps;
        }
    }
}

/// <summary>
/// Pauses health regeneration of players until the time set by <see cref="Block"/>.
/// Patches <see cref="HealthHandler"/>'s Update: the regeneration is zeroed for the call
/// and restored afterwards.
/// </summary>
[HarmonyPatch(typeof(HealthHandler), "Update")]
public static class WeatherNoRegen
{
    private static readonly Dictionary<int, float> Until = new Dictionary<int, float>();

    public static void Block(Player p, float seconds)
    {
        // Keeps the later expiry, so a shorter block never cuts an existing one short: blocking
        // for 0.5 s at time 10 when one already runs to 12 leaves 12.
        Until[p.playerID] = Mathf.Max(Until.TryGetValue(p.playerID, out float u) ? u : 0f, Time.time + seconds);
    }

    private static void Prefix(HealthHandler __instance, ref float __state)
    {
        __state = -1f;

        Player p = __instance.GetComponent<Player>();
        if (p != null && Until.TryGetValue(p.playerID, out float until) && Time.time < until)
        {
            // The real regeneration is kept in Harmony's per-call state and zeroed only for this
            // Update call; -1 tells Postfix nothing was changed.
            __state = __instance.regeneration;
            __instance.regeneration = 0f;
        }
    }

    private static void Postfix(HealthHandler __instance, float __state)
    {
        if (__state >= 0f)
        {
            __instance.regeneration = __state;
        }
    }
}
