/*
 * Gives Shape Matters holders a bonus to all stats while they are alive at 90% health or more, and
 * shows a gold spark orbiting them while the bonus is active. ShapeMattersMono checks health every
 * frame. It creates a ShapeMattersBonus through StrengthInNumbers.AllStats when the condition
 * starts, and reverts and destroys it when the condition ends. Adding or removing a copy resets
 * the bonus, so the next frame rebuilds it at the new strength.
 */
using UnityEngine;
using UnboundLib;
using UnboundLib.Cards;
using LanroRex.Art;
using LanroRex.Effects;

namespace LanroRex.Cards;

public class ShapeMatters : ChaosCard
{
    public static CardInfo Card;
    public const float Bonus = 0.15f;
    public const float Threshold = 0.9f;

    protected override string GetTitle() => "Shape Matters";
    protected override string GetDescription() => "While you're at 90% HP or more, all your stats are increased.";
    protected override GameObject GetCardArt() => CardArt.Template<ShapeMattersArt>("Shape Matters art");
    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.PoisonGreen;
    protected override CardInfoStat[] CardStats() => new CardInfoStat[]
    {
        Stat("At 90%+ HP", $"+{Bonus:0%} all"),
    };

    /// <summary>
    /// Resetting drops any active bonus, so Update creates it again with the new copy count on the
    /// next frame.
    /// </summary>
    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        => player.gameObject.GetOrAddComponent<ShapeMattersMono>().Reset();

    public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        var mono = player.GetComponent<ShapeMattersMono>();
        if (mono == null) return;

        // With copies left, the bonus is rebuilt at the smaller size instead of staying at the old
        // one.
        if (Count(player, Card) <= 1)
            Object.Destroy(mono);
        else
            mono.Reset();
    }
}

// The stats drop the instant HP goes below the limit
public class ShapeMattersMono : MonoBehaviour
{
    private static readonly Color Gold = new Color(1f, 0.85f, 0.3f);

    private Player _player;
    private ShapeMattersBonus _bonus;
    [HideWhenVanished]
    private SpriteRenderer _spark;

    private void Start()
    {
        _player = GetComponent<Player>();
        _spark = Sprites.Create("Shape Matters spark", CardArt.Sprite("twinkle"), transform.position, 0.5f, Gold, 60);
        _spark.enabled = false;
    }

    public void Reset() => Off();

    private void Update()
    {
        if (_player == null) return;

        var data = _player.data;
        // Zero max health never qualifies; at 100 max health the bonus holds from 90 health up.
        bool wanted = !data.dead && data.maxHealth > 0f && data.health >= data.maxHealth * ShapeMatters.Threshold;

        // The size is fixed when the bonus is created, at 0.15 per copy, so two copies give 0.3;
        // it stays that size until Off clears it.
        if (wanted && _bonus == null)
            _bonus = StrengthInNumbers.AllStats<ShapeMattersBonus>(_player, ShapeMatters.Bonus * Mathf.Max(1, ChaosCard.Count(_player, ShapeMatters.Card)), true);
        else if (!wanted && _bonus != null)
            Off();
    }

    private void Off()
    {
        if (_bonus != null)
        {
            _bonus.Revert();
            Object.Destroy(_bonus);
            // Clearing the field lets Update create a fresh bonus the next time the condition
            // holds.
            _bonus = null;
        }
    }

    // Runs after the player moved this frame
    private void LateUpdate()
    {
        if (_spark == null || _player == null) return;

        bool show = _bonus != null && !_player.data.dead && _player.data.isPlaying;
        _spark.enabled = show;
        if (!show) return;

        // Orbit around the face, sometimes behind it
        float size = transform.localScale.x;
        float angle = Time.time * 3f;
        // The spark traces an ellipse 1.1 times the player's scale wide, centred above the player,
        // and completes a lap every 2π/3 seconds, about 2.1s.
        _spark.transform.position = transform.position
            + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle) * 0.6f + 0.4f, 0f) * size * 1.1f;
        _spark.transform.rotation = Quaternion.Euler(0f, 0f, Time.time * 200f);
        _spark.transform.localScale = Vector3.one * size * (0.45f + 0.1f * Mathf.Sin(Time.time * 9f));
        // On the upper half of the orbit it takes sorting order 4, otherwise 60.
        _spark.sortingOrder = Mathf.Sin(angle) > 0 ? 4 : 60;
    }

    private void OnDestroy()
    {
        Off();
        if (_spark != null) Object.Destroy(_spark.gameObject);
    }
}

/// <summary>
/// An empty subclass that gives Shape Matters its own RoundBonus type for AllStats.
/// </summary>
public class ShapeMattersBonus : RoundBonus { }
