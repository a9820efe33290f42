using System.Collections;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    // Each fight, every copy of this card drops a bomb on a random player; hitting someone
    // passes it on before it blows. The bomb can't kill.
    public class HotPotato : ChaosCard
    {
        public static CardInfo Card;
        public const float Fuse = 7f;
        public const float DamageFraction = 0.40f;
        public const float PassCooldown = 0.5f;

        protected override string GetTitle() => "Hot Potato";

        protected override string GetDescription() =>
            "Each fight, a bomb lands on a random player, maybe you. Hit someone to pass it before it blows. It can't kill.\n<color=#FFD24A>Combo with Landmines + Surprise Delivery</color>";

        protected override GameObject GetCardArt() => CardArt.Template<global::LanroRex.Art.HotPotatoArt>("Hot Potato art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;

        protected override CardInfoStat[] CardStats() => new[]
        {
            ChaosCard.Stat("Damage", "+15%", true),
            ChaosCard.Stat("Bullet speed", "+50%", true),
            ChaosCard.Stat("Bounces", "+1", true),
            ChaosCard.Stat("Fuse", $"{Fuse:0}s", true),
            ChaosCard.Stat("Boom", $"{DamageFraction * 100:0}% max HP", false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.damage = 1.15f;
            gun.projectileSpeed = 1.5f;
            // A count of bounces, not a multiplier.
            gun.reflects = 1;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Picked up in the sandbox, a bomb drops right away instead of waiting for the next point.
            if (TestTools.InSandbox && IsHost)
                LanroRex.Instance.ExecuteAfterFrames(2, () => Bombs.Spawn(RandomPlayer()));
            Combos.MergeSoon(player);
        }

        // Only the master client, or an offline game, spawns bombs.
        internal static bool IsHost => PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode;

        internal static IEnumerator OnPointStart(IGameModeHandler gm)
        {
            // One bomb for every copy each player holds, each on an independently chosen player.
            // For example, copies held 1, 1 and 2 give four bombs, and one player may receive
            // several.
            if (IsHost)
                foreach (Player player in PlayerManager.instance.players)
                    for (int stack = ChaosCard.Count(player, Card); stack > 0; stack--)
                        Bombs.Spawn(RandomPlayer());
            yield break;
        }

        private static Player RandomPlayer()
        {
            var candidates = PlayerManager.instance.players;
            // Any player in the list can be picked, the holder included. With an empty list this
            // returns null.
            return candidates.Count > 0 ? candidates[Random.Range(0, candidates.Count)] : null;
        }

        internal static IEnumerator OnPointEnd(IGameModeHandler gm)
        {
            // Local GameObjects, not networked ones: every client clears its own copies.
            Bombs.ClearLocal();
            yield break;
        }
    }
}
