/*
 * Declares the Uncommon, pink-themed Secret Ingredient card with a title, description and art, but
 * no stat lines and no setup, add or remove handlers, so this class changes no stats.
 */
using UnityEngine;
using UnboundLib.Cards;
using LanroRex.Art;

namespace LanroRex.Cards;

public class SecretIngredient : ChaosCard
{
    public static CardInfo Card;
    protected override string GetTitle() => "Secret Ingredient";
    protected override string GetDescription() => "Replaces one missing card of any secret combo. If it can complete several, one is picked at random.\n<color=#FFD24A>Works with every combo</color>";
    protected override GameObject GetCardArt() => CardArt.Template<SecretIngredientArt>("Secret Ingredient art");
    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.MagicPink;
    protected override CardInfoStat[] CardStats() => new CardInfoStat[] { };
}
