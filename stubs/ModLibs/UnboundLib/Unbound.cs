// Stand-in for UnboundLib: the Unbound plug-in's info pop-up and credits.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;

namespace UnboundLib
{
    /// <summary>The Unbound plug-in: on-screen notes for this client and the mods' credits.</summary>
    [BepInPlugin("com.willis.rounds.unbound", "Unbound", "1.0.0")]
    public class Unbound : BaseUnityPlugin
    {
        private static readonly ManualLogSource Popups = new ManualLogSource("Unbound");

        /// <summary>Links Unbound into the game (card adds, the card pool).</summary>
        public void Awake() => GameCards.Install();

        /// <summary>Credits per mod name: (names, link texts, link addresses).</summary>
        public static readonly Dictionary<string, (string[] credits, string[] linkTexts, string[] linkURLs)> Credits =
            new Dictionary<string, (string[], string[], string[])>();

        /// <summary>Every pop-up shown, in order (nothing is drawn, so this is what "on screen" means here).</summary>
        public static readonly List<string> ShownPopups = new List<string>();

        /// <summary>Shows a short note on this client only.</summary>
        public static void BuildInfoPopup(string message)
        {
            ShownPopups.Add(message);
            Popups.LogInfo("Popup: " + message);
        }

        public static void RegisterCredits(string modName, string[] credits, string[] linkTexts, string[] linkURLs)
        {
            Credits[modName] = (credits, linkTexts, linkURLs);
        }
    }
}
