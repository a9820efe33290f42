// Stand-in for UnboundLib.Cards: CustomCard, the base of a mod card, and its builder.
using System;
using Photon.Pun;
using UnboundLib.Utils;
using UnityEngine;

namespace UnboundLib.Cards
{
    /// <summary>A mod card: its text, stats and look come from the overrides; BuildCard turns it into a card object.</summary>
    public abstract class CustomCard : MonoBehaviour
    {
        protected abstract string GetTitle();

        protected abstract string GetDescription();

        protected abstract CardInfoStat[] GetStats();

        protected abstract CardInfo.Rarity GetRarity();

        protected abstract GameObject GetCardArt();

        protected abstract CardThemeColor.CardThemeColorType GetTheme();

        /// <summary>Writes the card's stat changes onto its template components.</summary>
        public virtual void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
        }

        /// <summary>The one the builder calls; by default it forwards to the four-argument one.</summary>
        public virtual void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            SetupCard(cardInfo, gun, cardStats, statModifiers);
        }

        /// <summary>Called when a player gets the card (after the game has applied its stats).</summary>
        public abstract void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health,
            Gravity gravity, Block block, CharacterStatModifiers characterStats);

        /// <summary>Called when the card is taken from a player, while it is still among the player's cards.</summary>
        public virtual void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health,
            Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
        }

        /// <summary>False keeps the card out of the card pool and the card menu.</summary>
        public virtual bool GetEnabled() => true;

        public virtual string GetModName() => "Modded";

        /// <summary>
        /// Builds the card prefab (CardInfo, Gun, ApplyCardStats, CharacterStatModifiers,
        /// Block and the card's own component) named "__ModName__Title", fills it from the overrides, lets
        /// SetupCard write its stats, registers it, then hands it to the callback.
        /// </summary>
        public static void BuildCard<T>(Action<CardInfo> callback) where T : CustomCard
        {
            GameCards.Install();
            var cardObject = new GameObject(typeof(T).Name);
            cardObject.SetActive(false);
            CardInfo cardInfo = cardObject.AddComponent<CardInfo>();
            Gun gun = cardObject.AddComponent<Gun>();
            ApplyCardStats cardStats = cardObject.AddComponent<ApplyCardStats>();
            CharacterStatModifiers statModifiers = cardObject.AddComponent<CharacterStatModifiers>();
            Block block = cardObject.AddComponent<Block>();
            T card = cardObject.AddComponent<T>();

            cardInfo.cardName = card.GetTitle();
            cardInfo.cardDestription = card.GetDescription();
            cardInfo.cardStats = card.GetStats() ?? new CardInfoStat[0];
            cardInfo.rarity = card.GetRarity();
            cardInfo.colorTheme = card.GetTheme();
            cardInfo.cardArt = card.GetCardArt();
            cardObject.name = $"__{card.GetModName()}__{cardInfo.cardName}";
            // A prefab: out of the scene (kept through EngineLoop.Reset), spawned by name through Photon.
            Resources.Register(cardObject.name, cardObject);
            PhotonNetwork.PrefabPool.ResourceCache[cardObject.name] = cardObject;

            card.SetupCard(cardInfo, gun, cardStats, statModifiers, block);
            CardManager.Register(cardInfo, card.GetModName(), card.GetEnabled());
            callback?.Invoke(cardInfo);
        }

        /// <summary>Calls OnAddCard of the card's component (if it is a mod card) for that player.</summary>
        internal static void CallOnAdd(CardInfo card, Player player)
        {
            CustomCard custom = card != null ? card.GetComponent<CustomCard>() : null;
            if (custom == null || player == null) return;
            Gun gun = player.data.weaponHandler.gun;
            custom.OnAddCard(player, gun, gun.GetComponentInChildren<GunAmmo>(true), player.data, player.data.healthHandler,
                player.GetComponent<Gravity>(), player.data.block, player.data.stats);
        }

        /// <summary>Calls OnRemoveCard of the card's component (if it is a mod card) for that player.</summary>
        internal static void CallOnRemove(CardInfo card, Player player)
        {
            CustomCard custom = card != null ? card.GetComponent<CustomCard>() : null;
            if (custom == null || player == null) return;
            Gun gun = player.data.weaponHandler.gun;
            custom.OnRemoveCard(player, gun, gun.GetComponentInChildren<GunAmmo>(true), player.data, player.data.healthHandler,
                player.GetComponent<Gravity>(), player.data.block, player.data.stats);
        }
    }
}
