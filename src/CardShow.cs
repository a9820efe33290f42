using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace LanroRex
{
    // Shows a card on a player's card bar for a while, as if it were hovered. delay waits, in real
    // time, before the card is shown.
    public static class CardShow
    {
        /// <summary>
        /// Bars are indexed by player id.
        /// </summary>
        private static readonly AccessTools.FieldRef<CardBarHandler, CardBar[]> Bars =
            AccessTools.FieldRefAccess<CardBarHandler, CardBar[]>("cardBars");

        public static void Show(int playerId, CardInfo card, float duration = 3f, float delay = 0f)
        {
            if (card == null || CardBarHandler.instance == null)
            {
                return;
            }

            LanroRex.Instance.StartCoroutine(Run(playerId, card, duration, delay));
        }

        private static IEnumerator Run(int playerId, CardInfo card, float seconds, float delay)
        {
            if (delay > 0)
            {
                yield return new WaitForSecondsRealtime(delay);
            }

            // Read after the delay, so the bars are the ones present when the card appears.
            var bars = Bars(CardBarHandler.instance);
            if (bars == null || playerId < 0 || playerId >= bars.Length || bars[playerId] == null)
            {
                yield break;
            }

            var bar = bars[playerId];
            bar.OnHover(card, Vector3.zero);
            yield return new WaitForSecondsRealtime(seconds);

            // The bar may have been destroyed during the wait.
            if (bar != null)
            {
                bar.StopHover();
            }
        }
    }
}
