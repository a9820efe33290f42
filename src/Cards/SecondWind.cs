/*
 * Gives Second Wind holders regeneration that scales with max health, plus a regen doubling once
 * per life when health falls below half. SecondWindMono keeps its own share of
 * HealthHandler.regeneration in _regenAdded and changes it only by the difference, so regen from
 * other sources is left alone. The owning client notices the low-health moment and broadcasts
 * RPCA_Boost. Each client then adds the boost and later removes it on its own clock.
 */
using System.Collections;
using UnityEngine;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.Networking;
using LanroRex.Art;

namespace LanroRex.Cards;

public class SecondWind : ChaosCard
{
    public static CardInfo Card;
    public const float RegenPerMaxHealth = 0.03f;
    public const float Threshold = 0.5f;
    public const float Duration = 6f;

    protected override string GetTitle() => "Second Wind";
    protected override string GetDescription() => $"The first time you drop under 50% HP, your regen doubles for {Duration}s.";
    protected override GameObject GetCardArt() => CardArt.Template<SecondWindArt>("Second Wind art");
    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.PoisonGreen;
    protected override CardInfoStat[] CardStats() => new CardInfoStat[]
    {
        Stat("Regen", $"{RegenPerMaxHealth:0%} HP/s"), Stat("Under 50% HP", $"x2 regen {Duration:0}s"),
    };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers) { }

    /// <summary>
    /// GetOrAddComponent keeps a single component however many copies are held; Update counts the
    /// copies.
    /// </summary>
    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        => player.gameObject.GetOrAddComponent<SecondWindMono>();

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // Only the last copy leaving destroys the component, and its OnDestroy takes back the
        // regen it added.
        if (Count(player, Card) <= 1)
            Object.Destroy(player.GetComponent<SecondWindMono>());
    }
}

public class SecondWindMono : MonoBehaviour
{
    private Player _player;
    private bool _usedThisLife;
    /// <summary>
    /// The exact regen amount the current boost added, or zero with no boost active, so EndBoost
    /// can subtract precisely that.
    /// </summary>
    private float _boost;
    private float _boostEnds;
    private float _regenAdded;

    private void Start()
    {
        _player = GetComponent<Player>();
    }

    private void Update()
    {
        if (_player == null) return;

        // Regen stays tied to max HP, so late rewards still count
        float wanted = _player.data.maxHealth * SecondWind.RegenPerMaxHealth * Mathf.Max(1, ChaosCard.Count(_player, SecondWind.Card));
        // Applying only the change keeps the total right as max health or the copy count changes:
        // 100 max health with one copy wants 3 HP/s, and growing to 200 adds 3 more.
        if (!Mathf.Approximately(wanted, _regenAdded))
        {
            _player.data.healthHandler.regeneration += wanted - _regenAdded;
            _regenAdded = wanted;
        }

        // Expiry runs on every client before the ownership check, because each client added the
        // boost itself.
        if (_boost != 0f && Time.time >= _boostEnds) EndBoost();

        if (!_player.data.view.IsMine) return;

        // Death resets the once-per-life flag so the next life can trigger again.
        if (_player.data.dead)
        {
            _usedThisLife = false;
            return;
        }

        // Once per life
        if (!_usedThisLife && _player.data.health < _player.data.maxHealth * SecondWind.Threshold)
        {
            _usedThisLife = true;
            NetworkingManager.RPC(typeof(SecondWindMono), nameof(RPCA_Boost), _player.playerID);
        }
    }

    [UnboundRPC]
    private static void RPCA_Boost(int playerId)
    {
        var player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
        var mono = player != null ? player.GetComponent<SecondWindMono>() : null;
        if (mono != null) mono.StartBoost();
    }

    private void StartBoost()
    {
        // Ending any running boost first keeps two boosts from stacking.
        EndBoost();
        var health = _player.data.healthHandler;
        // Adding the current regen doubles it, counting this card's share and any other source: 3
        // HP/s becomes 6 for six seconds. Negative regen is not doubled.
        _boost = Mathf.Max(0f, health.regeneration);
        health.regeneration += _boost;
        _boostEnds = Time.time + SecondWind.Duration;

        LanroRex.Log.LogInfo($"Second Wind: player {_player.playerID} regen x2 (+{_boost:F1} HP/s) for {SecondWind.Duration}s");
        LanroRex.Instance.StartCoroutine(Burst(_player.transform));
    }

    private void EndBoost()
    {
        if (_boost != 0f && _player != null)
            _player.data.healthHandler.regeneration -= _boost;
        _boost = 0f;
    }

    /// <summary>
    /// Takes back both the boost and the base regen this component added, leaving other regen as it
    /// was.
    /// </summary>
    private void OnDestroy()
    {
        EndBoost();
        if (_player != null)
            _player.data.healthHandler.regeneration -= _regenAdded;
    }

    private static IEnumerator Burst(Transform player)
    {
        var green = new Color(0.4f, 1f, 0.45f, 0.9f);
        var ring = Sprites.Create("Second Wind burst", Sprites.Ring, player.position, 0.5f, green, 60);

        float duration = 0.45f;
        for (float t = 0f; t < duration; t += Time.deltaTime)
        {
            float k = t / duration;
            if (player != null) ring.transform.position = player.position;
            // The ring grows from 1 to 6 times its size on a square-root curve, fast at first,
            // while its alpha fades to zero over 0.45s.
            ring.transform.localScale = Vector3.one * Mathf.Lerp(1f, 6f, Mathf.Sqrt(k));

            var c = green;
            c.a *= 1f - k;
            ring.color = c;
            yield return null;
        }
        Object.Destroy(ring.gameObject);
    }
}
