/*
 * Curses the fastest player. Curse ranks players by Score, which here is movement speed. Hold
 * writes fixed base values over speed, jumps, and the block's extra blocks, cooldown, healing and
 * push forces. Any field Hold doesn't write keeps its value.
 */
using System.Collections.Generic;
using LanroRex.Art;
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards;

/// <summary>Whoever is fastest gets stuck at base speed, no extra jumps, and base block stats. Block effects stay intact.</summary>
public class CurseOfChains : Curse
{
    public static CardInfo Card;

    public override string Code => "Ch";
    protected override string GetTitle() => "Curse of Chains";
    protected override string GetDescription() => "Whoever is the fastest: base speed, no extra jumps, base block stats. Block effects still work.";
    protected override GameObject GetCardArt() => CardArt.Template<CurseOfChainsArt>("Curse of Chains art");
    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;

    protected override IEnumerable<CardInfoStat> CurseStats()
    {
        yield return Stat("speed", "Base", false);
        yield return Stat("extra jump", "No", false);
        yield return Stat("block stats", "Base", false);
    }
    /// <summary>
    /// Uncommon rarity makes the target Highest, so the player with the largest movementSpeed gets
    /// the curse.
    /// </summary>
    public override float Score(Player player) => player.data.stats.movementSpeed;

    public override void Hold(Player player)
    {
        // re-applying is idempotent
        player.data.jumps = 1;
        player.data.stats.movementSpeed = 1f;

        var block = player.data.block;
        // Each value is set outright rather than reduced, so whatever cards added to it is wiped.
        block.additionalBlocks = 0;
        block.cdMultiplier = 1f;
        block.cdAdd = 0f;
        block.healing = 0f;
        block.forceToAdd = 0f;
        block.forceToAddUp = 0f;
    }
}
