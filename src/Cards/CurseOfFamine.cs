/*
 * Curses the biggest healer. Curse ranks players by Score, and Hold zeroes regeneration and
 * lifesteal each time it runs, wiping out whatever cards had added.
 */
using System.Collections.Generic;
using LanroRex.Art;
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards;

/// <summary>Whoever heals the most gets cut off: no regen and no lifesteal.</summary>
public class CurseOfFamine : Curse
{
    public static CardInfo Card;

    public override string Code => "Fa";
    protected override string GetTitle() => "Curse of Famine";
    protected override string GetDescription() => "Whoever heals the most: no regen and no lifesteal.";
    protected override GameObject GetCardArt() => CardArt.Template<CurseFamineArt>("Curse of Famine art");
    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;

    protected override IEnumerable<CardInfoStat> CurseStats()
    {
        yield return Stat("regen", "No", false);
        yield return Stat("lifesteal", "No", false);
    }
    /// <summary>
    /// Adds regen to lifesteal scaled by estimated damage output. For example, regen 5 with
    /// lifeSteal 0.5 and an estimate of 20 scores 5 + 10 = 15.
    /// </summary>
    public override float Score(Player player)
        => player.data.healthHandler.regeneration + player.data.stats.lifeSteal * PlayerDps.Estimate(player);

    public override void Hold(Player player)
    {
        player.data.healthHandler.regeneration = 0f; // re-applying is idempotent
        player.data.stats.lifeSteal = 0f;
    }
}
