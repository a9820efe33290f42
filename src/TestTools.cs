/*
 * Debug keys for the sandbox map, on a component whose Update reads keys only while the test game
 * mode is active and acts on the local player. A pick-phase coroutine runs the game-mode pick
 * hooks around a real card pick. While it runs, a validation function limits the offered cards to
 * ones carrying ChaosCard. That function is registered once for all instances through a static
 * flag. Start also writes a semicolon-separated list of every known card to the BepInEx folder
 * after a delay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using ModdingUtils.AIMinion;
using ModdingUtils.Extensions;
using ModdingUtils.Utils;
using Photon.Pun;
using UnityEngine;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Utils;
using UnboundLib.Utils.UI;

namespace LanroRex
{
    // Sandbox only: F1 = a card menu that gives any card, F2 = a pick phase that runs the real
    // pick hooks, F8 = a Heart of Darkness preview, F9 = remove all cards, F10 = a dummy to shoot,
    // F11 = a bot.
    public class TestTools : MonoBehaviour
    {
        static bool _picking;
        static bool _registered;
        /// <summary>
        /// Dummy health used by F10 when Shift is not held.
        /// </summary>
        const float TankyDummyHealth = 100000f;

        // Only active while the sandbox map is.
        internal static bool InSandbox => GM_Test.instance != null && GM_Test.instance.gameObject.activeInHierarchy;

        // Validation: during a pick phase only this mod's cards are offered.
        static bool Allowed(Player player, CardInfo card) => !_picking || card == null || card.GetComponent<ChaosCard>() != null;

        private IEnumerator Start()
        {
            // The static flag stops a second TestTools instance from adding the validation
            // function again.
            if (!_registered)
            {
                _registered = true;
                ModdingUtils.Utils.Cards.instance.AddCardValidationFunction(Allowed);
            }
            // ModdingUtils is still wiring itself up at the first frame; let it finish.
            yield return new WaitForSecondsRealtime(20f);
            // All cards with their categories, as a list to read.
            try
            {
                // Card names have ';' turned into ',' so that a name cannot split its row into
                // extra columns.
                var rows = new List<string> { "Mod;Card;Rarity;Enabled" };
                foreach (var card in CardManager.cards.Values)
                {
                    if (card?.cardInfo == null) continue;
                    // Falls back to the rarity enum's text when RarityLib has no data for it.
                    var rarity = RarityLib.Utils.RarityUtils.GetRarityData(card.cardInfo.rarity)?.name ?? card.cardInfo.rarity.ToString();
                    rows.Add($"{card.category};{card.cardInfo.cardName.Replace(';', ',')};{rarity};{card.enabled}");
                }
                var path = Path.Combine(Paths.BepInExRootPath, "LanroRex card list.csv");
                File.WriteAllLines(path, rows);
                // Minus one leaves out the header row.
                LanroRex.Log.LogInfo($"Test: wrote {rows.Count - 1} cards to {path}");
            }
            catch (Exception e) { LanroRex.Log.LogWarning($"Test: card list failed: {e}"); }
        }

        /// <summary>
        /// The local player who is alive and not an AI minion. When there is none, Update skips
        /// every key except F1.
        /// </summary>
        static Player Me => PlayerManager.instance.players.FirstOrDefault(p =>
            p.data.view.IsMine && !p.data.dead && !ModdingUtils.AIMinion.Extensions.CharacterDataExtension.GetAdditionalData(p.data).isAIMinion);

        void Update()
        {
            // Leaving the sandbox with the card menu open closes the menu before anything else is
            // done.
            if (!InSandbox) { if (_menuOpen) CloseMenu(); return; }
            // Keys typed into the dev console are ignored.
            if (DevConsole.isTyping) return;

            if (Input.GetKeyDown(KeyCode.F1))
            {
                if (_menuOpen) CloseMenu(); else OpenMenu();
            }

            var me = Me;
            // While the card menu is open, only F1 is handled.
            if (me == null || _menuOpen) return;

            // The _picking flag blocks a second F2 while a pick phase is still running.
            if (Input.GetKeyDown(KeyCode.F2) && !_picking) StartCoroutine(PickPhase(me));
            if (Input.GetKeyDown(KeyCode.F9))
            {
                LanroRex.Log.LogInfo("Test: removing all cards");
                ModdingUtils.Utils.Cards.instance.RemoveAllCardsFromPlayer(me, true);
            }
            // A training dummy six units to the right; with Shift it gets the player's own health.
            if (Input.GetKeyDown(KeyCode.F10))
            {
                var maxHealth = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)
                    ? me.data.maxHealth : TankyDummyHealth;
                LanroRex.Log.LogInfo($"Test: spawning a dummy ({maxHealth:F0} HP)");
                var spot = me.transform.position + Vector3.right * 6f;
                // The dummy goes on the team numbered one above the player's, so it is on another
                // team, and the lambda always returns the spot fixed at the moment of the key
                // press.
                Minions.Spawn(me, me.teamID + 1, maxHealth, () => spot);
            }
            if (Input.GetKeyDown(KeyCode.F8))
            {
                LanroRex.Log.LogInfo("Test: Heart of Darkness preview");
                Cards.Darkness.Begin(me, 5f);
            }
            if (Input.GetKeyDown(KeyCode.F11))
            {
                LanroRex.Log.LogInfo("Test: spawning a bot");
                AIMinionHandler.CreateAIWithStats(
                    true, me.playerID, me.teamID + 1, PhotonNetwork.LocalPlayer.ActorNumber,
                    AIMinionHandler.AISkill.Normal, AIMinionHandler.AIAggression.Normal, AIMinionHandler.AI.Default);
            }
        }

        IEnumerator PickPhase(Player me)
        {
            // Set before the hooks so that Allowed filters what this pick offers. The finally
            // clears it when the coroutine finishes or throws.
            _picking = true;
            LanroRex.Log.LogInfo($"Test: pick phase");
            // Without a game mode handler, the pick hooks are skipped and only Combos.OnPickEnd
            // runs after the pick.
            var hooks = GameModeManager.CurrentHandler != null;
            try
            {
                if (hooks)
                {
                    yield return GameModeManager.TriggerHook(GameModeHooks.HookPickStart);
                    yield return GameModeManager.TriggerHook(GameModeHooks.HookPlayerPickStart);
                }
                // Our card and the centre pile are on screen, as in a real pick.
                CardChoiceVisuals.instance.Show(me.playerID, true);
                // Waits for this player to pick one card as a human picker.
                yield return CardChoice.instance.DoPick(1, me.playerID, PickerType.Player);
                // Let the picked card settle first.
                yield return new WaitForSecondsRealtime(0.1f);
                if (hooks)
                {
                    yield return GameModeManager.TriggerHook(GameModeHooks.HookPlayerPickEnd);
                    yield return GameModeManager.TriggerHook(GameModeHooks.HookPickEnd);
                }
                else
                {
                    yield return Combos.OnPickEnd(null); // no game mode loaded
                }
            }
            finally { _picking = false; }
        }

        bool _menuOpen;

        void OpenMenu()
        {
            // Each card object in the toggle menu becomes an action that gives that card. The name
            // is read when the menu opens and captured by its own lambda.
            var actions = ToggleCardsMenuHandler.cardObjs.Keys
                .ToList().Select(obj =>
                {
                    var name = obj.name;
                    return new Action(() => Give(name));
                }).ToArray();
            ToggleCardsMenuHandler.Open(true, true, actions);
            _menuOpen = true;
        }

        void CloseMenu()
        {
            ToggleCardsMenuHandler.Close();
            _menuOpen = false;
        }

        static void Give(string cardName)
        {
            // The card is found by name, and nothing happens if the name is unknown or there is no
            // local player.
            var card = CardManager.GetCardInfoWithName(cardName);
            var me = Me;
            if (card == null || me == null) return;
            LanroRex.Log.LogInfo($"Test: giving {card.cardName} to player {me.playerID} (card menu)");
            ModdingUtils.Utils.Cards.instance.AddCardToPlayer(me, card, false, "", 0f, 0f, true);
        }
    }
}
