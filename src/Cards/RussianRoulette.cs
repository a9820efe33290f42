/*
 * Defines the Common Russian Roulette card: SetupCard sets 0.75 times damage and three extra ammo,
 * and each time the card is added it passes the player to Combos.MergeSoon.
 */
using UnityEngine;
using UnboundLib;
using UnboundLib.Cards;
using LanroRex.Art;

namespace LanroRex.Cards;

public class RussianRoulette : ChaosCard
{
    public static CardInfo Card;

    /// <summary>
    /// The stat lines spell out 15% and x4 as literal text, so changing these public constants does
    /// not change what the card shows.
    /// </summary>
    public const float LuckyChance = 0.15f;
    public const float LuckyMultiplier = 4f;
    public const float LuckyScale = 2f;

    protected override string GetTitle() => "Russian Roulette";
    protected override string GetDescription() => "Feeling lucky? Big red bullets hit x4.\n<color=#FFD24A>Combo with Coin Flip + Gambler's Mag</color>";
    protected override GameObject GetCardArt() => CardArt.Template<RussianRouletteArt>("Russian Roulette art");
    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;
    protected override CardInfoStat[] CardStats() => new CardInfoStat[]
    {
        Stat("Lucky shot", "15%"), Stat("Lucky dmg","x4"),
        Stat("Ammo","+3"), Stat("Damage","-25%",false),
    };

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
    {
        gun.damage = 0.75f;
        gun.ammo = 3;
    }

    /// <summary>
    /// This runs on every add, so Combos.MergeSoon sees the player after each copy gained.
    /// </summary>
    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        => Combos.MergeSoon(player);
}
