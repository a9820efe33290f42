/*
 * Steals cards from opponents for whoever holds Copycat, and only the host does it. Stolen keeps,
 * per player ID, how many steals have been done. StealPending compares that with how many copies
 * the player holds and runs only the difference, so OnAddCard and the OnPickEnd catch-up never
 * steal twice for one copy. Each steal removes a random eligible card from an opponent. The card
 * then goes to the thief unless Curses.Moved reports a purged curse.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LanroRex.Art;
using Photon.Pun;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;

namespace LanroRex.Cards;

/// <summary>Steals a random card from the opponents.</summary>
public class Copycat : ChaosCard
{
    /// <summary>
    /// Its name is what the loot filter compares against to keep Copycat copies out of the pool.
    /// </summary>
    public static CardInfo Card;

    /// <summary>How many each player stole.</summary>
    private static readonly Dictionary<int, int> Stolen = new();

    protected override string GetTitle() => "Copycat";
    protected override string GetDescription() => "Steal a random card from an opponent. It's yours for good.";
    protected override GameObject GetCardArt() => CardArt.Template<CopycatArt>("Copycat art");
    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.TechWhite;

    protected override CardInfoStat[] CardStats() => new[] { Stat("Cards", "+1 stolen", true) };

    /// <summary>The host is the one that decides everything.</summary>
    private static bool IsHost => PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode;

    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
        HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
    {
        if (TestTools.InSandbox && IsHost)
            LanroRex.Instance.StartCoroutine(StealPending(player));
    }

    // ---------------------------------------------------- round flow safety nets

    /// <summary>Back on the select-cards screen: steal for anyone who didn't get their stuff for some reason.</summary>
    internal static IEnumerator OnPickEnd(IGameModeHandler gm)
    {
        if (!IsHost) yield break;
        // ToList copies the player list before the loop starts yielding through steals.
        foreach (var player in PlayerManager.instance.players.ToList())
            yield return StealPending(player);
    }

    internal static IEnumerator OnGameStart(IGameModeHandler gm)
    {
        // A new game starts every player at zero steals done.
        Stolen.Clear();
        yield break;
    }

    private static IEnumerator StealPending(Player thief)
    {
        yield return null;

        Stolen.TryGetValue(thief.playerID, out var done);
        // For example, holding 2 copies with 1 steal recorded leaves 1 pending. When the count is
        // equal or the record is higher, the loop doesn't run.
        var pending = Count(thief, Card) - done;
        for (var i = 0; i < pending; i++)
        {
            // This is recorded before searching, so a steal that finds nothing is still used up
            // and the catch-up won't retry it.
            Stolen[thief.playerID] = ++done;

            // opponents only, never another Copycat, and only cards the thief is allowed to have
            var loot = PlayerManager.instance.players
                .Where(p => p.teamID != thief.teamID)
                .SelectMany(p => p.data.currentCards.Where(c => c != null).Select(c => (p, c)))
                .Where(x => x.c.name != Card.name && ModdingUtils.Utils.Cards.instance.PlayerIsAllowedCard(thief, x.c))
                .ToList();

            if (loot.Count == 0) { LanroRex.Log.LogInfo($"Copycat: player {thief.playerID} found nothing to steal"); continue; }

            // The pick is uniform over (owner, card) pairs, so an opponent with more eligible
            // cards is more likely to be robbed.
            var (victim, card) = loot[Random.Range(0, loot.Count)];
            LanroRex.Log.LogInfo($"Copycat: player {thief.playerID} steals {card.cardName} from player {victim.playerID}");

            // This is asked before the card moves. When it returns true, the card is only taken
            // from the victim and never given to the thief.
            var purgedCurse = Effects.Curses.Moved(victim, thief, card);

            ModdingUtils.Utils.Cards.instance.RemoveCardFromPlayer(victim, card);
            yield return new WaitForSecondsRealtime(0.1f);
            if (!purgedCurse)
                ModdingUtils.Utils.Cards.instance.AddCardToPlayer(thief, card, false, "CC");
            yield return new WaitForSecondsRealtime(0.1f);
        }
    }
}
