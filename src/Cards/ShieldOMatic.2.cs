/*
 * Defines a card that shortens block cooldown and attaches AutoShieldMono. A Harmony prefix on
 * ProjectileHit.Hit runs on the client that owns the bullet. When the hit player has a ready
 * shield and is not already blocking, it starts a block for that player. That client then starts
 * the cooldown locally and sends RPCA_Used, so every other client sets the same cooldown on its
 * own copy of AutoShieldMono.
 */
using LanroRex.Art;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    public class ShieldOMatic : ChaosCard
    {
        public static CardInfo Card;
        public const float Cooldown = 10f;

        protected override string GetTitle() => "Shield-o-matic";
        protected override string GetDescription() => "Automatically blocks the next bullet that would hit you.";
        protected override GameObject GetCardArt() => CardArt.Template<ShieldOMaticArt>("Shield-o-matic art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DefensiveBlue;

        protected override CardInfoStat[] CardStats() => new[]
        {
            ChaosCard.Stat("Auto-block", "10s", positive: true),
            ChaosCard.Stat("Block cooldown", "-15%", positive: true)
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
            CharacterStatModifiers statModifiers, Block block)
        {
            // 0.85 is the "-15%" block cooldown.
            block.cdMultiplier = 0.85f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            player.gameObject.GetOrAddComponent<AutoShieldMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            if (ChaosCard.Count(player, Card) <= 1)
            {
                Object.Destroy(player.GetComponent<AutoShieldMono>());
            }
        }
    }

    /// <summary>
    /// Attached to players with Shield-o-matic. The shooter's client starts
    /// the block when a bullet is about to hit, then tells the other clients
    /// that the cooldown has started.
    /// </summary>
    public class AutoShieldMono : MonoBehaviour
    {
        /// <summary>
        /// _readyAt starts at zero, so the shield is ready at once. It is not ready before Start
        /// has found the Player, or while that player is dead.
        /// </summary>
        public bool Ready => Time.time >= _readyAt && _player != null && !_player.data.dead;

        private Player _player;
        private float _readyAt;

        private void Start()
        {
            _player = GetComponent<Player>();
        }

        public void Use()
        {
            // The cooldown uses each client's own Time.time, so each client keeps it separately.
            _readyAt = Time.time + ShieldOMatic.Cooldown;
        }

        public void TriggerFromShooter()
        {
            // runs on the shooter's client, networks the cooldown to the others
            Use();
            _player.data.block.CallDoBlock(true, true, BlockTrigger.BlockTriggerType.Default, default, false);
            // RPC_Others leaves out this client, which has already called Use above.
            NetworkingManager.RPC_Others(typeof(AutoShieldMono), nameof(RPCA_Used), _player.playerID);
        }

        [UnboundRPC]
        private static void RPCA_Used(int playerId)
        {
            // If no player has that ID, or that player has no AutoShieldMono, the RPC does
            // nothing.
            var player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            var mono = player != null ? player.GetComponent<AutoShieldMono>() : null;
            if (mono != null)
            {
                mono.Use();
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ProjectileHit), "Hit")]
    internal static class AutoShieldPatch
    {
        // runs on the shooter's client before the hit is resolved
        private static void Prefix(ProjectileHit __instance, HitInfo hit,
            System.Collections.Generic.List<HealthHandler> ___playersHit)
        {
            // Only the bullet owner's client decides, so a block starts once per hit; hits with no
            // transform are skipped.
            if (!__instance.view.IsMine || hit.transform == null)
            {
                return;
            }
            var player = hit.transform.GetComponent<Player>();
            // The shooter never triggers their own shield, and a player this bullet has already
            // hit is skipped. ___playersHit is the patched instance's private list.
            if (player == null || player == __instance.ownPlayer ||
                ___playersHit.Contains(player.data.healthHandler))
            {
                return;
            }

            var shield = player.GetComponent<AutoShieldMono>();
            // Not triggering during an active block keeps the cooldown from being spent on a hit
            // the block already covers.
            if (shield != null && shield.Ready && !player.data.block.IsBlocking())
            {
                shield.TriggerFromShooter();
            }
        }
    }
}
