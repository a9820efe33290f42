// Stand-in for UnboundLib: its links into the game (the mode's hooks, OnAddCard after the game applies a card, the card pool).
using System.Linq;
using HarmonyLib;
using UnboundLib.Cards;
using UnboundLib.Utils;

namespace UnboundLib
{
    /// <summary>
    /// Installed once: a card the game applies (ApplyCardStats) gets its OnAddCard called; the game's card
    /// pool (CardChoice.cards) holds the enabled, not hidden cards; the deal honours ModdingUtils' checks and
    /// RarityLib's rarities; the versus mode runs the game-mode hooks.
    /// </summary>
    internal static class GameCards
    {
        private static bool _installed;

        internal static void Install()
        {
            if (_installed) return;
            _installed = true;
            GM_ArmsRace.HookRunner = GameModes.GameModeManager.TriggerHook;
            ApplyCardStats.OnApplied += (stats, player) => CustomCard.CallOnAdd(stats.GetComponent<CardInfo>(), player);
            new Harmony("com.willis.rounds.unbound").Patch(AccessTools.Method(typeof(CardChoice), nameof(CardChoice.Awake)),
                postfix: new HarmonyMethod(typeof(GameCards), nameof(SyncPool)));
            CardChoice.IsAllowed = (player, card) => ModdingUtils.Utils.Cards.instance.PlayerIsAllowedCard(player, card);
            CardChoice.RarityWeight = rarity => RarityLib.Utils.RarityUtils.GetRarityData(rarity)?.relativeRarity ?? 1f;
        }

        /// <summary>Puts every enabled, not hidden registered card in the game's pool.</summary>
        internal static void SyncPool()
        {
            if (CardChoice.instance == null) return;
            CardChoice.instance.cards = CardManager.cards.Values
                .Where(c => c.enabled && c.cardInfo != null && !ModdingUtils.Utils.Cards.instance.IsHidden(c.cardInfo))
                .Select(c => c.cardInfo).ToArray();
        }
    }
}
