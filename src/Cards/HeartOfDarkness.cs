/*
 * Defines a card that boosts its holder's HP, damage, speed and bullet speed, and that darkens the
 * local player's view at the start of a battle. OnBattleStart first checks whether any player
 * holds the card. It then uses LocalPlayer to pick the single local non-minion player and starts
 * Darkness for Duration seconds, unless that player holds the card too. OnPointEnd tears the
 * overlay down. Darkness reads SightRadius and FadeWidth every frame to size the visible disc and
 * its soft edge.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using ModdingUtils.AIMinion.Extensions;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    public class HeartOfDarkness : ChaosCard
    {
        public static CardInfo Card;
        public const float Duration = 5f;
        public const float SightRadius = 16f;
        public const float FadeWidth = 2f;

        protected override string GetTitle() => "Heart of Darkness";

        protected override string GetDescription() =>
            $"For the first {Duration:0}s of each fight, everyone without this card only sees {SightRadius:0} units around them. " +
            "Walls block their view.";

        protected override GameObject GetCardArt() => CardArt.Template<Art.HeartOfDarknessArt>("Heart of Darkness art");

        protected override CardInfo.Rarity GetRarity() => ChaosCard.ModdedRarity("Epic", CardInfo.Rarity.Rare);
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;

        protected override CardInfoStat[] CardStats() => new[]
        {
            ChaosCard.Stat("HP", "+40%", true),
            ChaosCard.Stat("Damage", "+40%", true),
            ChaosCard.Stat("Speed", "+25%", true),
            ChaosCard.Stat("Bullet speed", "+60%", true),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // These are multipliers on base stats, so 1.4 is the +40% shown in CardStats.
            statModifiers.health = 1.4f;
            gun.damage = 1.4f;
            statModifiers.movementSpeed = 1.25f;
            gun.projectileSpeed = 1.6f;
        }

        // Only the single local, non-minion player is darkened, and only if they lack the card.
        internal static IEnumerator OnBattleStart(IGameModeHandler gm)
        {
            // Null entries are skipped before counting. If nobody holds the card, no overlay
            // starts at all.
            if (PlayerManager.instance.players.Where(p => p != null).ToList().Any(p => ChaosCard.Count(p, Card) > 0))
            {
                Player viewer = LocalPlayer();
                if (viewer != null && ChaosCard.Count(viewer, Card) == 0)
                    Darkness.Begin(viewer, Duration);
            }
            yield break;
        }

        internal static IEnumerator OnPointEnd(IGameModeHandler gm)
        {
            Darkness.Stop();
            yield break;
        }

        internal static Player LocalPlayer()
        {
            var locals = PlayerManager.instance.players.Where(p => p != null && p.data.view.IsMine && !p.data.GetAdditionalData().isAIMinion).ToList();
            // With no match, or with several local players on one client, this returns null and no
            // overlay starts.
            return locals.Count == 1 ? locals[0] : null;
        }
    }
}
