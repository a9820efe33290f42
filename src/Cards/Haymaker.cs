/*
 * Gives a damage-charged bonus shot plus a regeneration boost. The card attaches one HaymakerMono
 * per player. Fill adds incoming damage to a bar capped at half the player's max HP. When the bar
 * is full, OnShot adds the whole bar, taken through Release, to the bullet's damage, then
 * recolours and enlarges the bullet. The component also keeps healthHandler.regeneration raised by
 * 5% of max HP per copy, draws the bar under the health bar with a pulsing glow while full, and
 * undoes the regeneration and removes its sprites in OnDestroy.
 */
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards;

/// <summary>
/// Half your max HP as an orange damage bar, filling with everything you take.
/// Full, your next bullet deals +100% of the bar and empties it. Rare.
/// 50% more HP, 5% max-HP regeneration per second, damage taken over 4 seconds.
/// </summary>
public class Haymaker : ChaosCard
{
    public static CardInfo Card;
    public readonly static Color Orange = new Color(1f, 0.55f, 0.1f);

    /// <summary>
    /// BarShare sets the bar's capacity relative to max HP. ChargedSize is passed to
    /// BulletLook.Grow for charged bullets.
    /// </summary>
    public const float BarShare = 0.5f;
    public const float ChargedSize = 2f;

    public const float Regen = 0.05f;

    protected override string GetTitle() => "Haymaker";

    protected override string GetDescription() =>
        "Damage you take fills an orange bar (50% of your max HP). When it's full, your next bullet deals +100% of the bar.";

    protected override GameObject GetCardArt() =>
        CardArt.Template<Art.HaymakerArt>("Haymaker art");

    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;

    protected override CardThemeColor.CardThemeColorType GetTheme() =>
        CardThemeColor.CardThemeColorType.DestructiveRed;

    protected override CardInfoStat[] CardStats() => new[]
    {
        Stat("HP", "+50%", true),
        Stat("Damage taken", "over 4s", true),
        Stat("Regen", "5% HP/s", true),
        Stat("Size", "+10%", false),
    };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
        CharacterStatModifiers statModifiers)
    {
        // 1.5, 4 and 1.1 match the +50% HP, damage taken over 4 s and +10% size stats.
        statModifiers.health = 1.5f;
        statModifiers.secondsToTakeDamageOver = 4f;
        statModifiers.sizeMultiplier = 1.1f;
    }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
        HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        player.gameObject.GetOrAddComponent<HaymakerMono>();
    }

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
        HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        // All copies share one component, so it is kept while more than one copy is counted.
        if (Count(player, Card) <= 1)
            Object.Destroy(player.GetComponent<HaymakerMono>());
    }

    /// <summary>
    /// Charged shot: hits for bonus equal to the bar, the bullet grows and
    /// glows orange.
    /// </summary>
    internal static void OnShot(Player player, GameObject bullet, ProjectileHit hit)
    {
        var mono = player.GetComponent<HaymakerMono>();
        // Nothing happens until the bar is full. Releasing empties it, so only the next bullet
        // gets the bonus; with 200 max HP the full bar is 100, and that bullet gains 100 damage.
        if (mono == null || !mono.Full) return;
        hit.damage += mono.Release();
        BulletLook.Paint(bullet, Orange);
        BulletLook.Grow(bullet, hit, ChargedSize);
    }
}

public class HaymakerMono : MonoBehaviour
{
    private Player _player;
    private float _bar;

    [HideWhenVanished] private SpriteRenderer _back, _fill, _glow;
    private UnityEngine.UI.Image _healthImage;
    private float _regenAdded;

    /// <summary>
    /// Capacity falls back to 1 before the player is found, so the division in LateUpdate never has
    /// a zero divisor.
    /// </summary>
    public float Capacity => _player != null ? _player.data.maxHealth * Haymaker.BarShare : 1f;
    /// <summary>
    /// The 0.01 tolerance lets a bar a hair below capacity count as full.
    /// </summary>
    public bool Full => _bar >= Capacity - 0.01f;

    private void Start()
    {
        _player = GetComponent<Player>();
        _back = Sprites.Create("Haymaker bar", Sprites.Square, transform.position,
            1f, new Color(0.12f, 0.08f, 0.05f, 0.85f), 70);
        _fill = Sprites.Create("Haymaker bar fill", Sprites.Square, transform.position,
            1f, Haymaker.Orange, 71);
        _glow = Sprites.Create("Haymaker glow", Sprites.Circle, transform.position,
            1f, Color.clear, 5);
    }

    internal void Fill(float damage)
    {
        // Zero or negative damage is ignored, and the bar saturates: 90 plus 30 with capacity 100
        // gives 100.
        if (damage > 0f) _bar = Mathf.Min(Capacity, _bar + damage);
    }

    internal float Release()
    {
        float spent = _bar;
        _bar = 0f;
        return spent;
    }

    private void LateUpdate()
    {
        if (_player == null) return;

        // Keep the added regeneration in step with max HP and the number of copies.
        float regen = _player.data.maxHealth * Haymaker.Regen
            * Mathf.Max(1, ChaosCard.Count(_player, Haymaker.Card));
        // Only the change is added, and _regenAdded keeps the running total, so changes to max HP
        // or copies adjust regeneration without stacking. With 200 max HP and one copy it adds 10;
        // raising max HP to 300 then adds 5 more.
        if (!Mathf.Approximately(regen, _regenAdded))
        {
            _player.data.healthHandler.regeneration += regen - _regenAdded;
            _regenAdded = regen;
        }

        bool alive = !_player.data.dead && _player.data.isPlaying;
        // Clamps the bar again in case max HP dropped after it was filled.
        _bar = Mathf.Min(_bar, Capacity);
        float k = Mathf.Clamp01(_bar / Capacity);
        PlaceBar(alive, k);
        _glow.enabled = alive && Full;
        if (_glow.enabled)
        {
            // The glow pulses at 9 rad/s, scaling from 2.6 to 3.0 times the player's scale with
            // alpha from 0.25 to 0.5.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 9f);
            _glow.transform.position = transform.position;
            _glow.transform.localScale = Vector3.one * transform.localScale.x
                * (2.6f + 0.4f * pulse);
            _glow.color = new Color(Haymaker.Orange.r, Haymaker.Orange.g, Haymaker.Orange.b,
                0.25f + 0.25f * pulse);
        }
    }

    private void PlaceBar(bool alive, float k)
    {
        // The health bar image is looked up lazily and retried each frame until it is found.
        if (_healthImage == null)
        {
            var bar = GetComponentInChildren<HealthBar>(true);
            _healthImage = bar != null ? bar.hp : null;
        }
        _back.enabled = alive;
        _fill.enabled = alive && k > 0f;
        if (!alive) return;
        Vector3 center;
        float width, height;
        if (_healthImage != null && _healthImage.gameObject.activeInHierarchy)
        {
            var corners = new Vector3[4];
            // World corners come in the order bottom-left, top-left, top-right, bottom-right, so 0
            // to 3 is the bottom edge and 0 to 1 the left edge. The bar sits just beneath the
            // health bar at 60% of its height, never thinner than 0.08.
            _healthImage.rectTransform.GetWorldCorners(corners);
            width = Vector3.Distance(corners[0], corners[3]);
            height = Mathf.Max(0.08f, Vector3.Distance(corners[0], corners[1]) * 0.6f);
            center = (corners[0] + corners[3]) / 2f + Vector3.down * (height * 0.5f + 0.06f);
        }
        else
        {
            // With no active health bar, a fixed-size bar is placed above the player and scaled
            // with it.
            width = 1.6f * transform.localScale.x;
            height = 0.15f;
            center = transform.position + Vector3.up * (1.3f * transform.localScale.y + 0.6f);
        }
        _back.transform.position = center;
        _back.transform.localScale = new Vector3(width, height, 1f);
        float pulse = Full ? 0.25f * (0.5f + 0.5f * Mathf.Sin(Time.time * 12f)) : 0f;
        _fill.color = Color.Lerp(Haymaker.Orange, new Color(1f, 0.9f, 0.6f), pulse);
        // Shifting left by width*(1-k)/2 keeps the fill's left edge on the back's left edge: width
        // 2 with k 0.25 gives a fill 0.5 wide moved 0.75 left.
        _fill.transform.position = center + Vector3.left * (width * (1f - k) / 2f);
        _fill.transform.localScale = new Vector3(width * k, height, 1f);
    }

    private void OnDestroy()
    {
        // Removes exactly the regeneration this component added.
        if (_player != null) _player.data.healthHandler.regeneration -= _regenAdded;
        foreach (var sprite in new[] { _back, _fill, _glow })
            if (sprite != null) Destroy(sprite.gameObject);
    }
}
