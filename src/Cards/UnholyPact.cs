/*
 * Defines a card that adds three ammo and one block and attaches an UnholyPactMono to its holder,
 * which carries the pact's charge state. Whether a player's bullets are boosted is broadcast
 * through RPCA_Charge and set on each client through SetBoost. OnShot then tints that player's
 * bullets Fel while the mono reports Boosted, and OnPointEnd calls ResetAll on every mono in the
 * scene.
 */
using System.Collections;
using HarmonyLib;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    // Blocking an enemy bullet charges the pact, and the bullets it loads
    // hit harder and fly faster.
    public class UnholyPact : ChaosCard
    {
        public static CardInfo Card;

        public static readonly Color Fel = new Color(0.45f, 1f, 0.15f);

        /// <summary>
        /// A multiplier of 2 is the +100% shown for fel damage, attack speed and bullet speed.
        /// </summary>
        public const float DamageMultiplier = 2f;
        public const float AttackSpeed = 2f;
        public const float BulletSpeed = 2f;
        public const float ReloadPenalty = 1f;
        public const float LastBulletGrace = 0.3f;

        protected override string GetTitle() { return "Unholy Pact"; }
        protected override string GetDescription()
        {
            return "Blocking an enemy bullet fills your magazine with fel power.";
        }
        protected override GameObject GetCardArt() { return CardArt.Template<Art.UnholyPactArt>("Unholy Pact art"); }
        /// <summary>
        /// Asks for the rarity named Epic, passing Rare as the fallback.
        /// </summary>
        protected override CardInfo.Rarity GetRarity() { return ChaosCard.ModdedRarity("Epic", CardInfo.Rarity.Rare); }
        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.PoisonGreen;
        }
        protected override CardInfoStat[] CardStats()
        {
            return new[]
            {
                Stat("Block", "+1", true),
                Stat("Ammo", "+3", true),
                Stat("Fel damage", "+100%", true),
                Stat("Fel ATKSPD", "+100%", true),
                Stat("Fel bullet speed", "+100%", true),
            };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
            CharacterStatModifiers statModifiers, Block block)
        {
            gun.ammo = 3;
            block.additionalBlocks = 1;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // GetOrAddComponent keeps a single mono per player however many copies are added.
            player.gameObject.GetOrAddComponent<UnholyPactMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Only a count of one or fewer destroys the mono; with more copies it stays.
            if (ChaosCard.Count(player, Card) <= 1) { Object.Destroy(player.GetComponent<UnholyPactMono>()); }
        }

        // The pact resets at the end of each point.
        internal static IEnumerator OnPointEnd(UnboundLib.GameModes.IGameModeHandler gm)
        {
            // Every mono in the scene is reset, whichever player owns it.
            foreach (UnholyPactMono mono in Object.FindObjectsOfType<UnholyPactMono>())
            {
                mono.ResetAll();
            }
            yield break;
        }

        // Whether a player's bullets are charged is sent to everyone.
        [UnboundRPC]
        private static void RPCA_Charge(int playerId, bool on)
        {
            // An unknown player ID, or a player without the mono, makes the call do nothing.
            Player player = PlayerManager.instance.players.Find(p => p.playerID == playerId);
            UnholyPactMono mono = player != null ? player.GetComponent<UnholyPactMono>() : null;
            if (mono != null) { mono.SetBoost(on); }
        }

        internal static void SendCharge(Player player, bool on)
        {
            NetworkingManager.RPC(typeof(UnholyPact), nameof(RPCA_Charge), player.playerID, on);
        }

        // The fel bullets glow green.
        internal static void OnShot(Player player, GameObject bullet)
        {
            UnholyPactMono mono = player.GetComponent<UnholyPactMono>();
            // Only boosted shots are painted; a player without the mono fires normal bullets.
            if (mono != null && mono.Boosted) { BulletLook.Paint(bullet, Fel); }
        }
    }
}
