/*
 * Turns a player's next card pick into a hand of one rarity, once for each copy of this card they
 * hold that has not been spent yet. A Harmony prefix on CardChoice.SpawnUniqueCard calls
 * BeforeSpawn before each card spawns. On the first card of a hand it decides whether the picker
 * gets a fate hand, then sets the static _dealing and _rarity fields. Allowed, added once through
 * Register, reads those fields to reject cards of other rarities and this card itself. The
 * finalizer clears _dealing after every spawn, so the filter lasts only one SpawnUniqueCard call;
 * spent counts live in Used and are reset by OnGameStart.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LanroRex.Art;
using LanroRex.Effects;
using ModdingUtils.Utils;
using Photon.Pun;
using RarityLib.Utils;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;

namespace LanroRex.Cards
{
  public class ChooseYourFate : ChaosCard
  {
    /// <summary>
    /// Set elsewhere to the built card; BeforeSpawn returns early while it is null, and Allowed
    /// compares names against it.
    /// </summary>
    public static CardInfo Card;

    protected override string GetTitle() => "Choose your fate";
    protected override string GetDescription() => "Your next card pick offers only Legendaries.";
    protected override GameObject GetCardArt() => CardArt.Template<ChooseYourFateArt>("Choose your fate art");
    protected override CardInfo.Rarity GetRarity() => ModdedRarity("Legendary", CardInfo.Rarity.Rare);
    protected override CardThemeColor.CardThemeColorType GetTheme() => GoldTheme;
    protected override CardInfoStat[] CardStats() => new[] { Stat("Next pick", "All Legendary") };


    // Validation funcs run on every card-pick generation. While a fate hand is being dealt,
    // only cards of the chosen rarity pass for that player, and never this card itself.
    static readonly Dictionary<int, int> Used = new Dictionary<int, int>();
    /// <summary>
    /// Player ID whose current hand is a fate hand, or -1; decided on a hand's first card and kept
    /// for the rest of that hand.
    /// </summary>
    static int _fateHandOf = -1;
    /// <summary>
    /// Player being dealt to during the current spawn; null outside a fate-hand spawn, which makes
    /// Allowed pass every card.
    /// </summary>
    static Player _dealing;
    static CardInfo.Rarity _rarity;

    private static bool Allowed(Player player, CardInfo card)
    {
      if (_dealing == null || player != _dealing || card == null) return true;
      return card.rarity == _rarity && card.name != Card.name;
    }

    internal static void Register()
    {
      ModdingUtils.Utils.Cards.instance.AddCardValidationFunction(Allowed);
    }

    // A fresh game starts with no copies used
    internal static IEnumerator OnGameStart(IGameModeHandler gm)
    {
      Used.Clear();
      _fateHandOf = -1;
      _dealing = null;
      yield break;
    }

    // Runs before each card of a pick spawns; the first card of a hand decides whether
    // it is a fate hand
    internal static void BeforeSpawn(CardChoice choice)
    {
      // Cleared first so an early return never leaves an earlier spawn's filter active.
      _dealing = null;
      Player player = Picker(choice);
      if (player == null || Card == null) return;

      List<GameObject> spawned = Traverse.Create(choice).Field("spawnedCards").GetValue<List<GameObject>>();
      if (spawned == null || spawned.Count == 0)
      {
        // A player with no entry reads as 0 used.
        Used.TryGetValue(player.playerID, out int used);
        int copies = Count(player, Card);
        // Clamping to the current copy count lowers the spent count when copies are lost: used 2
        // with copies now 1 becomes 1, so a copy gained later grants a hand again.
        used = Mathf.Min(used, copies);
        _fateHandOf = -1;
        // Example: 2 copies and 0 used make this a fate hand and used becomes 1; the next hand
        // gets one too, and a third hand does not.
        if (copies > used)
        {
          used++;
          _fateHandOf = player.playerID;
          LanroRex.Log.LogInfo($"Choose your fate: player {player.playerID} gets a hand of Legendaries ({used}/{copies} used)");
        }
        Used[player.playerID] = used;
      }
      // Cards after the first reuse the decision stored in _fateHandOf.
      if (_fateHandOf != player.playerID) return;

      // Names of cards already dealt this hand, with Unity's "(Clone)" suffix stripped so they can
      // be compared with pool card names.
      HashSet<string> inHand = new HashSet<string>((spawned ?? new List<GameObject>())
        .Where(g => g != null).Select(g => g.name.Replace("(Clone)", "")));

      // When no other Legendary is left to deal, fall back to Epic
      CardInfo.Rarity rarity = RarityUtils.GetRarity(
        MainCharacterSyndrome.Pool(player, "Legendary").Any(c => c.name != Card.name && !inHand.Contains(c.gameObject.name))
          ? "Legendary" : "Epic");
      // If the rarity lookup yields Common, _dealing stays null and this card spawns unfiltered.
      if (rarity == CardInfo.Rarity.Common) return;

      _rarity = rarity;
      _dealing = player;
    }

    internal static void AfterSpawn() => _dealing = null;

    /// <summary>
    /// Stays true from a fate hand's first card until any hand's first card decides again.
    /// </summary>
    internal static bool IsFateHand(Player player) => player != null && _fateHandOf == player.playerID;

    /// <summary>
    /// For a player picker, pickrID indexes PlayerManager's list directly; for a team picker, the
    /// team's first player is used. Negative or out-of-range IDs and empty teams give null.
    /// </summary>
    internal static Player Picker(CardChoice choice)
    {
      if (choice.pickrID < 0) return null;
      bool isPlayer = Traverse.Create(choice).Field("pickerType").GetValue<PickerType>() == PickerType.Player;
      if (isPlayer)
      {
        return choice.pickrID < PlayerManager.instance.players.Count
          ? PlayerManager.instance.players[choice.pickrID] : null;
      }
      Player[] team = PlayerManager.instance.GetPlayersInTeam(choice.pickrID);
      return team != null && team.Length > 0 ? team[0] : null;
    }
  }

  // Sets up the fate hand before each card spawns and always clears it afterwards
  [HarmonyPatch(typeof(CardChoice), "SpawnUniqueCard")]
  internal static class ChooseYourFateSpawnPatch
  {
    /// <summary>
    /// Runs ahead of other prefixes on SpawnUniqueCard.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(CardChoice __instance)
    {
      // Exceptions are logged and swallowed, so a failure here does not stop the card from
      // spawning.
      try { ChooseYourFate.BeforeSpawn(__instance); }
      catch (System.Exception e) { LanroRex.Log.LogWarning($"Choose your fate: {e}"); }
    }

    /// <summary>
    /// Harmony runs finalizers whether or not the method threw; returning __exception rethrows it
    /// unchanged, while returning null would suppress it.
    /// </summary>
    private static System.Exception Finalizer(System.Exception __exception, CardChoice __instance, GameObject __result)
    {
      // Clearing comes first and outside any try, so the filter cannot carry into the next spawn.
      ChooseYourFate.AfterSpawn();
      if (__exception == null)
      {
        // Called only when the spawn succeeded, since __result is only meaningful then.
        try { TwistOfFate.AfterSpawn(__instance, __result); }
        catch (System.Exception e) { LanroRex.Log.LogWarning($"Twist of Fate: {e}"); }
      }
      return __exception;
    }
  }
}
