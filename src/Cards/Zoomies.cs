/*
 * Applies stat multipliers and adds ZoomiesMono, which draws a damaging fire trail and handles a
 * networked block boost. ZoomiesMono samples the player's position every 0.05 s while they move at
 * trail speed, emits two TrailRenderers and keeps timestamped points that expire after
 * TrailLifetime. Burn damages, in fixed ticks, each touching enemy whose view this client owns. A
 * block on the owning client starts a cooldown and sends RPCA_Boost to all clients, which adds or
 * refreshes ZoomiesBoost.
 */
using System.Collections.Generic;
using LanroRex.Art;
using ModdingUtils.MonoBehaviours;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards;

// Combo card: +50% move speed, +25% attack speed, higher jumps, -25% reload,
// -25% block cooldown, +2 jumps and -20% HP. While fast, the player leaves a
// fire trail that burns touching enemies for a share of the player's DPS per
// second; blocking gives a short speed boost.
public class Zoomies : ChaosCard
{
    public static CardInfo Card;

    public const float TrailSpeedStat = 1.5f;
    public const float BoostSpeed = 2f;        // movementSpeed_mult during a boost
    public const float BoostTime = 3f;
    public const float BoostCooldown = 4f;     // boost-block CD, halves per extra copy

    /// <summary>
    /// One copy gives 4 s, two give 2 s, three give 1 s. A count of zero is clamped to the one-copy
    /// 4 s.
    /// </summary>
    internal static float BoostCooldownFor(Player player)
        => BoostCooldown * Mathf.Pow(0.5f, Mathf.Max(0, Count(player, Card) - 1));
    public const float DpsPerSecond = 1f;      // fraction of player DPS burned, per second
    public const float TrailLifetime = 2.5f;
    public const float TrailRadius = 0.8f;
    public const float Tick = 0.25f;

    protected override string GetTitle() => "Zoomies";
    protected override string GetDescription()
        => "Secret combo!\n<color=#9be36b>+50%</color> speed, <color=#9be36b>+25%</color> ATKSPD, jump height\n" +
        "<color=#9be36b>-25%</color> reload, block CD\n" +
        "<color=#9be36b>+2</color> jumps, Momentum kept\n" +
        "Fire trail burns for <color=#9be36b>100%</color> DPS/s\n" +
        "Block: <color=#9be36b>+100%</color> speed for 3s";
    protected override GameObject GetCardArt() => CardArt.Template<ZoomiesArt>("Zoomies art");
    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;
    public override bool GetEnabled() => false;
    protected override CardInfoStat[] CardStats() => new[] { Stat("HP", "-20%", false) };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
        CharacterStatModifiers statModifiers, Block block)
    {
        // Also the threshold for Fast below. Anything that pulls the movementSpeed stat under 1.5
        // stops the trail.
        statModifiers.movementSpeed = TrailSpeedStat;
        // 0.8 is +25% attack speed; 0.75 is -25% reload.
        gun.attackSpeed = 0.8f;
        gun.reloadTime = 0.75f;
        block.cdMultiplier = 0.75f;
        statModifiers.numberOfJumps = 2;
        statModifiers.jump = 1.25f;
        // Combo tax: -20% HP.
        statModifiers.health = 0.8f;
    }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
        HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        => player.gameObject.GetOrAddComponent<ZoomiesMono>();

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
        HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // The mono stays while Count still reports more than one copy, so removing one of several
        // copies keeps the trail.
        if (Count(player, Card) <= 1)
        {
            Object.Destroy(player.GetComponent<ZoomiesMono>());
        }
    }
}

public class ZoomiesMono : MonoBehaviour
{
    private Player _player;

    // Flame trails behind the player; hidden along with them when vanished.
    [HideWhenVanished] private TrailRenderer _flames;
    [HideWhenVanished] private TrailRenderer _core;

    private const float SampleEvery = 0.05f;
    private const float MoveStep = 0.05f; // don't sample standing still
    private Vector2 _lastSample;
    private float _sampleTimer;
    private float _readyAt;
    private void Start()
    {
        _player = GetComponent<Player>();
        _player.data.block.BlockAction += OnBlock;
        _lastSample = _player.transform.position;
        // Sorted behind the character.
        _flames = MakeTrail("Zoomies flames", 1.3f, Zoomies.TrailLifetime, -2,
            new Color(1f, 0.85f, 0.2f), new Color(1f, 0.4f, 0.05f), new Color(0.6f, 0.05f, 0f), 0.85f);
        // The core is thinner, is drawn one sorting order above the flames and fades after 1.25 s
        // instead of 2.5 s.
        _core = MakeTrail("Zoomies core", 0.5f, Zoomies.TrailLifetime - 1.25f, -1,
            new Color(1f, 1f, 0.8f), new Color(1f, 0.8f, 0.3f), new Color(1f, 0.5f, 0.1f), 0.9f);
    }

    private void OnDestroy()
    {
        if (_player != null) _player.data.block.BlockAction -= OnBlock;
        if (_flames != null) Object.Destroy(_flames.gameObject);
        if (_core != null) Object.Destroy(_core.gameObject);
    }

    // The material is the sprite default, taken from a throwaway SpriteRenderer.
    private TrailRenderer MakeTrail(string name, float width, float time, int order,
        Color head, Color mid, Color tail, float alpha)
    {
        GameObject obj = new GameObject(name);
        obj.transform.SetParent(transform, false);
        TrailRenderer t = obj.AddComponent<TrailRenderer>();
        t.time = time;
        t.startWidth = width;
        // Tapers to 30% of its start width, and the gradient fades its alpha to zero at the tail.
        t.endWidth = width * 0.3f;
        t.sortingOrder = order;
        t.emitting = false;
        GameObject probe = new GameObject("material probe");
        t.material = probe.AddComponent<SpriteRenderer>().sharedMaterial;
        Object.Destroy(probe);
        Gradient g = new Gradient();
        g.SetKeys(
            new[] { new GradientColorKey(head, 0f), new GradientColorKey(mid, 0.4f), new GradientColorKey(tail, 1f) },
            new[] { new GradientAlphaKey(alpha, 0f), new GradientAlphaKey(alpha * 0.7f, 0.6f), new GradientAlphaKey(0f, 1f) });
        t.colorGradient = g;
        return t;
    }

    private bool Fast => _player.data.stats.movementSpeed >= Zoomies.TrailSpeedStat - 0.001f;

    private void Update()
    {
        bool active = !_player.data.dead && _player.data.isPlaying;

        _sampleTimer += Time.deltaTime;
        bool moving = false;
        if (_sampleTimer >= SampleEvery)
        {
            _sampleTimer = 0f;
            Vector2 pos = _player.transform.position;
            // Moving means at least 0.05 units since the last sample. Standing still adds no
            // points and stops emission, which changes only on sample frames.
            moving = Vector2.Distance(pos, _lastSample) >= MoveStep;
            _lastSample = pos;
            if (active && Fast && moving)
            {
                _points.Add((pos, Time.time));
            }
            _flames.emitting = _core.emitting = active && Fast && moving;
        }
        // Points expire after the same time the flames take to fade, so the damaging area follows
        // the visible trail.
        _points.RemoveAll(p => Time.time - p.Item2 > Zoomies.TrailLifetime);
        if (!active)
        {
            _points.Clear();
            _flames.Clear();
            _core.Clear();
        }

        Burn();
    }

    private readonly List<(Vector2, float)> _points = new List<(Vector2, float)>();
    /// <summary>
    /// Seconds accumulated toward the next tick for each enemy currently touching the trail.
    /// </summary>
    private readonly Dictionary<Player, float> _sinceTick = new Dictionary<Player, float>();

    // Enemies touching the trail take a share of the player's DPS every tick;
    // each client deals the damage to the players it owns.
    private void Burn()
    {
        if (_points.Count == 0)
        {
            _sinceTick.Clear();
            return;
        }
        int stack = Zoomies.Count(_player, Zoomies.Card);
        foreach (Player victim in PlayerManager.instance.players)
        {
            // Damage is sent only from the client that owns the victim's view. Any skipped victim
            // loses its tick progress.
            if (victim == _player || victim.teamID == _player.teamID
                || !victim.data.view.IsMine || victim.data.dead || !victim.data.isPlaying
                || !Touches(victim))
            {
                _sinceTick.Remove(victim);
                continue;
            }
            // A new victim starts at a full tick, so the first damage lands on contact. If one
            // frame spans more than 0.25 s, the loop pays out several ticks.
            float since = _sinceTick.TryGetValue(victim, out float s) ? s + Time.deltaTime : Zoomies.Tick;
            while (since >= Zoomies.Tick)
            {
                since -= Zoomies.Tick;
                // Example: an estimated 40 DPS with one copy gives 40 × 1 × 1 × 0.25 = 10 per
                // tick, or 40 per second. Each extra copy adds the same again.
                float scale = PlayerDps.Estimate(_player) * Zoomies.DpsPerSecond * stack * Zoomies.Tick;
                victim.data.view.RPC("RPCA_SendTakeDamage", RpcTarget.All,
                    Vector2.up * scale, (Vector2)victim.transform.position,
                    true,
                    _player.playerID);
            }
            _sinceTick[victim] = since;
        }
    }

    // True when the victim is within reach of any trail point.
    private bool Touches(Player victim)
    {
        Vector2 c = victim.transform.position;
        // Reach is the trail radius plus NinjaMono.RadiusOf for the victim. Squared distances are
        // compared instead, so a reach of 1.3 becomes 1.69.
        float r = Zoomies.TrailRadius + NinjaMono.RadiusOf(victim);
        float r2 = r * r;
        foreach (var p in _points)
        {
            if ((p.Item1 - c).sqrMagnitude <= r2)
            {
                return true;
            }
        }
        return false;
    }

    // Runs on every client so the boost applies everywhere.
    [UnboundRPC]
    private static void RPCA_Boost(int playerId)
    {
        Player p = PlayerManager.instance.players.Find(x => x.playerID == playerId);
        if (p != null && !p.data.dead)
        {
            ZoomiesBoost.Apply(p, Zoomies.BoostTime);
        }
    }

    private void OnBlock(BlockTrigger.BlockTriggerType trigger)
    {
        // Only the owner sends the boost. The cooldown is set before sending, so a block during it
        // does nothing.
        if (!_player.data.view.IsMine || _player.data.dead || Time.time < _readyAt)
        {
            return;
        }
        _readyAt = Time.time + Zoomies.BoostCooldownFor(_player);
        NetworkingManager.RPC(
            typeof(ZoomiesMono),
            nameof(RPCA_Boost),
            _player.playerID
        );
    }
}
public class ZoomiesBoost : ReversibleEffect
{
    private float _timeLeft;

    public override void OnAwake()
    {
        characterStatModifiersModifier.movementSpeed_mult = Zoomies.BoostSpeed;
    }

    public override void OnUpdate()
    {
        _timeLeft -= Time.deltaTime;
        if (_timeLeft <= 0f || player.data.dead)
        {
            Destroy();
        }
    }

    public static void Apply(Player target, float seconds)
    {
        // A new component starts with zero time, so Max gives it the full duration. With 1 s left,
        // a new 3 s boost leaves 3 s, not 4.
        ZoomiesBoost boost = target.gameObject.GetComponent<ZoomiesBoost>() ?? target.gameObject.AddComponent<ZoomiesBoost>();
        // Refresh so a second block doesn't lose the remaining time.
        boost._timeLeft = Mathf.Max(boost._timeLeft, seconds);
    }
}
