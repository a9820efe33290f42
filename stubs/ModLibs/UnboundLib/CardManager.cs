// Stand-in for UnboundLib.Utils and UnboundLib.Utils.UI: the registry of every card and the card toggle menu.
using System;
using System.Collections.Generic;
using System.Linq;
using UnboundLib.Utils.UI;
using UnityEngine;

namespace UnboundLib.Utils
{
    /// <summary>A registered card: its CardInfo, whether it is in the pool, and its mod (category).</summary>
    public class Card
    {
        public CardInfo cardInfo;
        public bool enabled;
        public string category;

        public Card(string category, CardInfo cardInfo, bool enabled)
        {
            this.category = category;
            this.cardInfo = cardInfo;
            this.enabled = enabled;
        }
    }

    /// <summary>Every registered card of every mod, by card object name.</summary>
    public class CardManager
    {
        public static Dictionary<string, Card> cards = new Dictionary<string, Card>();

        /// <summary>The card whose object name (or, failing that, title) is the one given, or null.</summary>
        public static CardInfo GetCardInfoWithName(string cardName)
        {
            if (cardName == null) return null;
            if (cards.TryGetValue(cardName, out Card card) && card.cardInfo != null) return card.cardInfo;
            return cards.Values.Select(c => c.cardInfo).FirstOrDefault(c => c != null && (c.name == cardName || c.cardName == cardName));
        }

        /// <summary>Adds (or replaces) a card; an enabled one also gets its entry in the card menu.</summary>
        internal static void Register(CardInfo cardInfo, string category, bool enabled)
        {
            cards[cardInfo.name] = new Card(category, cardInfo, enabled);
            ToggleCardsMenuHandler.Remove(cardInfo.name);
            if (enabled) ToggleCardsMenuHandler.Add(cardInfo);
            GameCards.SyncPool();
        }
    }
}

namespace UnboundLib.Utils.UI
{
    /// <summary>
    /// The card menu: one object per enabled card (named as the card object), each with its click action.
    /// Nothing is drawn; a click is calling the action of cardObjs[cardObject].
    /// </summary>
    public class ToggleCardsMenuHandler
    {
        public static Dictionary<GameObject, Action> cardObjs = new Dictionary<GameObject, Action>();

        /// <summary>True while the menu is open.</summary>
        public static bool menuOpen;

        /// <summary>
        /// Opens the menu. Given actions replace the clicks, one per card in cardObjs' order; without
        /// them a click turns the card on or off in the pool.
        /// </summary>
        public static void Open(bool escape, bool toggleAll, Action[] buttonActions = null, string[] disabled = null)
        {
            List<GameObject> objs = cardObjs.Keys.ToList();
            for (int i = 0; i < objs.Count; i++)
            {
                cardObjs[objs[i]] = buttonActions != null && i < buttonActions.Length ? buttonActions[i] : Toggle(objs[i].name);
            }
            menuOpen = true;
        }

        /// <summary>Closes the menu; clicks go back to turning cards on and off.</summary>
        public static void Close()
        {
            foreach (GameObject obj in cardObjs.Keys.ToList()) cardObjs[obj] = Toggle(obj.name);
            menuOpen = false;
        }

        internal static void Add(CardInfo card)
        {
            var obj = new GameObject(card.name);
            Resources.Register("ToggleCardsMenu/" + card.name, obj);
            cardObjs[obj] = Toggle(card.name);
        }

        internal static void Remove(string name)
        {
            foreach (GameObject obj in cardObjs.Keys.Where(o => o == null || o.name == name).ToList()) cardObjs.Remove(obj);
        }

        private static Action Toggle(string name) => () =>
        {
            if (CardManager.cards.TryGetValue(name, out Card c)) c.enabled = !c.enabled;
            GameCards.SyncPool();
        };
    }
}
