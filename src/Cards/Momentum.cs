/*
 * Defines a card that adds move speed and turns the player's bonus move speed into extra damage
 * while they move sideways. DamageFor reads the private horizontal velocity through a Harmony
 * field reference and adds one share of the bonus per copy of this card or Zoomies.
 */
using HarmonyLib;
using LanroRex.Art;
using LanroRex.Effects;
using UnityEngine;

namespace LanroRex.Cards;

public class Momentum : ChaosCard
{
    public static CardInfo Card;

    public const float MovingSpeed = 1f;

    protected override string GetTitle() => "Momentum";

    protected override string GetDescription()
        => "While moving, your shots gain your bonus move speed as bonus damage.\n<color=#FFD24A>Combo with Sugar Rush + Spring Boots</color>";

    protected override GameObject GetCardArt() => CardArt.Template<MomentumArt>("Momentum art");

    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;

    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;

    protected override CardInfoStat[] CardStats() => new CardInfoStat[]
    {
	    Stat("Speed", "+20%"),
        Stat("Moving", "+1% dmg per 1% speed"),
    };

    /// <summary>
    /// Harmony reference to PlayerVelocity's private "velocity" field, read here without reflection
    /// on each call.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerVelocity, Vector2> Velocity
        = AccessTools.FieldRefAccess<PlayerVelocity, Vector2>("velocity");

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
    {
        statModifiers.movementSpeed = 1.2f;
    }

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        Combos.MergeSoon(player);
    }

    internal static float DamageFor(Player player)
    {
        // Copies of this card and of Zoomies stack together.
        int copies = ChaosCard.Count(player, Card) + ChaosCard.Count(player, Zoomies.Card);
        // Only horizontal speed counts, so falling or jumping straight up gives no bonus, and any
        // speed under 1 unit counts as standing still.
        if (copies == 0 || Mathf.Abs(Velocity(player.data.playerVel).x) < MovingSpeed)
        {
            return 1f;
        }
        // Example: move speed 1.2 with one copy gives 1 + 0.2 * 1 = 1.2; with two copies 1.4. A
        // move speed below 1 is clamped to zero bonus, never a penalty.
        return 1f + Mathf.Max(0f, Guardrails.MoveSpeed(player) - 1f) * copies;
    }
}
