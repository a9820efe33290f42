/*
 * Merges each player's completed secret combos on the host. OnPickEnd (every player, one after
 * another) or MergeSoon (one player, sandbox only) starts MergePending. MergePending claims the
 * player's ID in Merging, then repeatedly picks a complete combo (Ready) or, if allowed, a combo
 * one card short (SecretOptions) and runs Merge on it. Merge removes the ingredient cards by
 * index, waits for the hand to shrink, adds the result and sends RPCA_Merged so every client shows
 * a popup and the new card.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ModdingUtils.Utils;
using Photon.Pun;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex
{
    // Secret combos: a player holding every ingredient card of a combo has them merged into the combo's
    // result card. Checked by the host at every pick's end; a held Secret Ingredient stands in for one
    // missing ingredient.
    public static class Combos
    {
        /// <summary>
        /// Result and Ingredients are delegates, so each card is looked up at check time; a combo
        /// whose result or any ingredient is null is skipped.
        /// </summary>
        private class Combo
        {
            public string Name;
            public Func<CardInfo> Result;
            /// <summary>
            /// An ingredient may repeat, and each repeat needs its own held copy: Kingpin needs
            /// three Hustler cards.
            /// </summary>
            public Func<CardInfo>[] Ingredients;
        }

        /// <summary>
        /// The order matters: Ready takes the first complete combo in this array.
        /// </summary>
        private static readonly Combo[] All =
        {
            new Combo { Name = "Cluster Bang", Result = () => Cards.ClusterBang.Card,
                Ingredients = new Func<CardInfo>[] { () => Cards.Flashbang.Card, () => Cards.ConcussionGrenade.Card } },
            new Combo { Name = "Zoomies", Result = () => Cards.Zoomies.Card,
                Ingredients = new Func<CardInfo>[] { () => Cards.SugarRush.Card, () => Cards.SpringBoots.Card, () => Cards.Momentum.Card } },
            new Combo { Name = "Jackpot", Result = () => Cards.Jackpot.Card,
                Ingredients = new Func<CardInfo>[] { () => Cards.CoinFlip.Card, () => Cards.GamblersMag.Card, () => Cards.RussianRoulette.Card } },
            new Combo { Name = "Singularity", Result = () => Cards.Singularity.Card,
                Ingredients = new Func<CardInfo>[] { () => Cards.Earthquake.Card, () => Cards.GravityDome.Card } },
            new Combo { Name = "Ancient Turtle", Result = () => Cards.AncientTurtle.Card,
                Ingredients = new Func<CardInfo>[] { () => Cards.TrollRegeneration.Card, () => Cards.TortoiseShell.Card } },
            new Combo { Name = "Jamais Vu", Result = () => Cards.BulletStop.Card,
                Ingredients = new Func<CardInfo>[] { () => Cards.Reflexes.Card, () => Cards.ShieldOMatic.Card } },
            new Combo { Name = "Boxer", Result = () => Cards.Boxer.Card,
                Ingredients = new Func<CardInfo>[] { () => Cards.PunchyBullets.Card, () => Cards.PunchingGlove.Card, () => Cards.Heavyweight.Card } },
            new Combo { Name = "Kingpin", Result = () => Cards.Kingpin.Card,
                Ingredients = new Func<CardInfo>[] { () => Cards.Hustler.Card, () => Cards.Hustler.Card, () => Cards.Hustler.Card } },
            new Combo { Name = "Demolition Expert", Result = () => Cards.DemolitionExpert.Card,
                Ingredients = new Func<CardInfo>[] { () => Cards.Landmines.Card, () => Cards.SurpriseDelivery.Card, () => Cards.HotPotato.Card } },
            new Combo { Name = "David", Result = () => Cards.David.Card,
                Ingredients = new Func<CardInfo>[] { () => Cards.GiantSlayer.Card, () => Cards.MightySmall.Card } },
            new Combo { Name = "Borrowed Time", Result = () => Cards.BorrowedTime.Card,
                Ingredients = new Func<CardInfo>[] { () => Cards.Adrenaline.Card, () => Cards.DenialOfDeath.Card } },
        };

        /// <summary>
        /// Offline mode also counts as host, so merges happen without a network room.
        /// </summary>
        private static bool IsHost => PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode;

        // First combo whose ingredients the player holds in full.
        private static Combo Ready(Player player) => All.FirstOrDefault(c =>
            c.Result() != null
            && c.Ingredients.All(i => i() != null)
            && Missing(player, c) == 0);

        /// <summary>
        /// Groups the ingredients by card name and adds up, per group, the copies needed minus the
        /// copies held, never below 0. For Kingpin with two Hustlers held that is 3 - 2 = 1.
        /// ChaosCard.Count reads 0 for the Suppressed player, so nothing completes for them.
        /// </summary>
        private static int Missing(Player player, Combo combo) => combo.Ingredients
            .GroupBy(i => i().name)
            .Sum(g => Mathf.Max(0, g.Count() - ChaosCard.Count(player, g.First()())));

        // Combos completed by the single missing ingredient, for the Secret Ingredient.
        private static List<Combo> SecretOptions(Player player)
        {
            if (Cards.SecretIngredient.Card == null || ChaosCard.Count(player, Cards.SecretIngredient.Card) == 0)
            {
                return new List<Combo>();
            }

            // Only combos exactly one card short; complete combos are left to Ready, which
            // MergePending tries first.
            return All.Where(c => c.Result() != null
                && c.Ingredients.All(i => i() != null)
                && Missing(player, c) == 1).ToList();
        }

        // Removal indices for a combo: one copy per ingredient, plus the Secret Ingredient for one
        // missing ingredient.
        private static int[] IngredientIndices(List<CardInfo> cards, Combo combo, bool secret)
        {
            // Positions already chosen are passed to Find, so three Hustler ingredients take three
            // different cards.
            var indices = new List<int>();
            var secretTaken = false;
            foreach (var ingredient in combo.Ingredients)
            {
                var i = Find(cards, ingredient().name, indices);
                // Only the first ingredient that can't be found falls back to the Secret
                // Ingredient; secretTaken is set even if none is found.
                if (i < 0 && secret && !secretTaken)
                {
                    i = Find(cards, Cards.SecretIngredient.Card.name, indices);
                    secretTaken = true;
                }
                if (i >= 0)
                {
                    indices.Add(i);
                }
            }
            return indices.ToArray();
        }

        private static int Find(List<CardInfo> cards, string name, List<int> taken)
        {
            // Searches from the end of the hand, so the most recently added matching copy is
            // removed first.
            for (var i = cards.Count - 1; i >= 0; i--)
            {
                if (cards[i] != null && cards[i].name == name && !taken.Contains(i))
                {
                    return i;
                }
            }
            return -1;
        }

        // Runs at the end of each pick phase, on the host.
        internal static IEnumerator OnPickEnd(IGameModeHandler gm)
        {
            // Only the host merges; clients learn of it through RPCA_Merged.
            if (!IsHost)
            {
                yield break;
            }

            // Iterates over a snapshot copy of the player list, and each player's merges finish
            // before the next player starts.
            foreach (var player in PlayerManager.instance.players.ToList())
            {
                yield return MergePending(player, true);
            }
        }

        // Merges right away, in the sandbox only.
        internal static void MergeSoon(Player player)
        {
            // Passes withSecret false, so a sandbox merge never spends the Secret Ingredient.
            if (TestTools.InSandbox && IsHost)
            {
                LanroRex.Instance.StartCoroutine(MergePending(player, false));
            }
        }

        /// <summary>
        /// Player IDs with a merge in progress, shared by every MergePending call.
        /// </summary>
        private static readonly HashSet<int> Merging = new HashSet<int>();

        private static IEnumerator MergePending(Player player, bool withSecret)
        {
            // Yields one frame before doing anything.
            yield return null;
            // Waits, up to 10 seconds, for a merge of the same player that is still running.
            for (float t = 0; withSecret && player != null && Merging.Contains(player.playerID) && t < 10f;
                 t += Time.unscaledDeltaTime)
            {
                yield return null;
            }
            if (player == null)
            {
                yield break;
            }
            // If the same player is still being merged, including a sandbox call that did not
            // wait, this call gives up.
            if (!Merging.Add(player.playerID))
            {
                yield break;
            }
            try
            {
                // A merge's result may complete another combo, so check again until nothing more completes.
                for (var guard = 0; player != null && guard < 20; guard++)
                {
                    // The previous merge's result may be an ingredient, so the check is repeated;
                    // the guard caps this at 20 merges per call.
                    var combo = Ready(player);
                    var free = false;
                    if (combo == null && withSecret)
                    {
                        var options = SecretOptions(player);
                        // With several combos one card short, one is chosen at random; free then
                        // marks that the Secret Ingredient must fill the gap.
                        combo = options.Count > 0 ? options[UnityEngine.Random.Range(0, options.Count)] : null;
                        free = true;
                    }
                    if (combo == null)
                    {
                        break;
                    }
                    yield return Merge(player, combo, free);
                }
            }
            finally
            {
                if (player != null)
                {
                    // Releases the claim on the player's ID, so later merges for this player are
                    // not turned away.
                    Merging.Remove(player.playerID);
                }
            }
        }

        // Removes the ingredients, waits for the removal to land, then adds the result.
        private static IEnumerator Merge(Player player, Combo combo, bool secret)
        {
            // This is the live hand, and the indices are computed from it before anything is
            // removed.
            var cards = player.data.currentCards;
            var indices = IngredientIndices(cards, combo, secret);
            // With 10 cards and 3 indices, the hand should end at 7 cards.
            var expected = cards.Count - indices.Length;
            LanroRex.Log.LogInfo(string.Format("Combos: player {0} merges into {1}{2}",
                player.playerID, combo.Name, secret ? " (Secret Ingredient)" : ""));
            ModdingUtils.Utils.Cards.instance.RemoveCardsFromPlayer(player, indices, true);
            yield return new WaitForSecondsRealtime(0.4f);
            // Checks every 0.1 seconds, for up to about 5 seconds, until the hand has shrunk to
            // the expected count, then goes on either way.
            for (float t = 0; t < 5f && player.data.currentCards.Count != expected; t += 0.1f)
            {
                yield return new WaitForSecondsRealtime(0.1f);
            }
            yield return new WaitForSecondsRealtime(0.2f);
            // Result() is called again here, so the card added is whatever the delegate returns
            // now.
            ModdingUtils.Utils.Cards.instance.AddCardToPlayer(player, combo.Result(), false, "SC", 0f, 0f, true);
            yield return new WaitForSecondsRealtime(0.2f);
            // Sent only after the result card has been added, so every client's popup follows the
            // finished merge.
            NetworkingManager.RPC(typeof(Combos), nameof(RPCA_Merged), player.playerID, combo.Name);
        }

        // Played on every client: the whole table sees the combo finish.
        [UnboundRPC]
        private static void RPCA_Merged(int playerId, string comboName)
        {
            // A player no longer in the list gets no popup.
            var player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            if (player != null)
            {
                Unbound.BuildInfoPopup("<color=#FFD24A>" + Loc.F("{0} found a secret combo: {1}!",
                    Effects.Curses.Name(player), Loc.T(comboName)) + "</color>");
                // Finds the combo by name to show its result card; if no combo has that name, a
                // null card reaches CardShow.Show, which then does nothing.
                var combo = All.FirstOrDefault(c => c.Name == comboName);
                CardShow.Show(playerId, combo?.Result(), 3.5f);
            }
        }
    }
}
