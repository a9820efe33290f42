/*
 * Gives a player a stat bonus that grows with the number of opposing players and the copies of the
 * card held. The card hooks and the round start handler both lead to Apply. Apply reverts and
 * removes any earlier StrengthInNumbersBonus, counts players on other teams and builds a fresh
 * bonus. AllStats fills the bonus component's modifiers from a single factor k, reading the
 * player's current gun, ammo, jump and block values for the whole-number stats. It is generic so
 * other code in the assembly can reuse it with its own RoundBonus type.
 */
using System.Collections;
using LanroRex.Effects;
using ModdingUtils.Extensions;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LanroRex.Cards
{
    public class StrengthInNumbers : ChaosCard
    {
        /// <summary>
        /// Static card handle passed to Count to find how many copies a player holds.
        /// </summary>
        public static CardInfo Card;

        /// <summary>
        /// This is k per opponent per copy, so 3 opponents and 2 copies give k = 0.15 × 3 × 2 =
        /// 0.9.
        /// </summary>
        public const float PerOpponent = 0.15f;
        /// <summary>
        /// Seconds that OnRoundStart waits before counting players.
        /// </summary>
        public const float Delay = 0.5f;

        protected override string GetTitle()
        {
            return "Strength in Numbers";
        }

        protected override string GetDescription()
        {
            return "+15% all stats per opponent. Counted at round start. Stats at 0 stay at 0.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<Art.StrengthInNumbersArt>("Strength in Numbers art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Rare;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.NatureBrown;
        }

        protected override CardInfoStat[] CardStats()
        {
            return new[] { Stat("Per opponent", "+15% all", positive: true) };
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Outside the sandbox nothing is applied here, and the bonus first appears when
            // OnRoundStart runs.
            if (TestTools.InSandbox)
            {
                // Best effort for the sandbox, where RoundStart never fires in the lobby.
                // The round start hook counts again once everyone is in, just like the real game.
                LanroRex.Instance.ExecuteAfterFrames(2, () => Apply(player, Count(player, Card)));
            }
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // The bonus is destroyed only when the count is at most one, so with two or more
            // copies the current bonus stays until the next round start recomputes it.
            if (Count(player, Card) <= 1) Object.Destroy(player.GetComponent<StrengthInNumbersBonus>());
        }

        /// <summary>
        /// Returns immediately, so the hook does not hold anything up. The counting is scheduled on
        /// the LanroRex instance and runs Delay seconds later, giving each player with at least one
        /// copy a freshly computed bonus.
        /// </summary>
        internal static IEnumerator OnRoundStart(IGameModeHandler gm)
        {
            // Give every client a moment so late join players have arrived and are assigned by now.
            LanroRex.Instance.ExecuteAfterSeconds(Delay, () =>
            {
                foreach (var player in PlayerManager.instance.players)
                {
                    int copies = Count(player, Card);
                    if (copies > 0) Apply(player, copies);
                }
            });
            yield break;
        }

        // Every stat x (1 + PerOpponent * opponents * copies), integer ones rounded toward zero.
        private static void Apply(Player player, int copies)
        {
            // Reverting the previous bonus first matters because AllStats reads the live gun,
            // ammo, jump and block values. Without it the whole-number extras would be computed on
            // already boosted stats and would compound every round.
            var old = player.GetComponent<StrengthInNumbersBonus>();
            if (old != null)
            {
                old.Revert();
                Object.Destroy(old);
            }

            // Opponents are players on any other team, so teammates add nothing.
            int opponents = PlayerManager.instance.players.FindAll(p => p.teamID != player.teamID).Count;
            float k = PerOpponent * opponents * copies;
            // With no opponents the old bonus is still removed but none is added, which leaves
            // base stats.
            if (opponents == 0) return;

            var bonus = AllStats<StrengthInNumbersBonus>(player, k);
            // The k:P0 format prints k as a whole percent, so 0.45 shows as 45%.
            LanroRex.Log.LogInfo($"Strength in Numbers: player {player.playerID}, {opponents} opponents, {copies} copies -> +{k:P0} " +
                                      $"(+{bonus.gunStatModifier.numberOfProjectiles_add} bullets, +{bonus.gunAmmoStatModifier.maxAmmo_add} ammo)");
        }

        // k at 1 doubles everything except attack speed, reload time and block cooldown, which halve.
        internal static T AllStats<T>(Player player, float k, bool bullets = true) where T : RoundBonus
        {
            // Truncates value × k toward zero. The 1e-4 nudge in k's sign stops a product that
            // should be whole, but lands a hair short in float, from losing a unit. With 3
            // opponents and 1 copy, k = 0.45: 3 bullets give (int)1.3501 = 1 extra, and 0 bullets
            // give (int)0.0001 = 0.
            int Extra(float value)
            {
                return (int)(value * k + Mathf.Sign(k) * 1e-4f);
            }

            var gun = player.data.weaponHandler.gun;
            var ammo = gun.GetComponentInChildren<GunAmmo>();
            var data = player.data;
            var block = data.block;

            // up multiplies stats that should grow, and fast is its reciprocal for time-based
            // stats, so k = 0.45 gives ×1.45 and ×0.69.
            float up = 1f + k;
            float fast = 1f / (1f + k);

            var d = player.gameObject.AddComponent<T>();

            var g = d.gunStatModifier;
            g.damage_mult = up;
            g.attackSpeed_mult = fast;
            g.projectileSpeed_mult = up;
            g.knockback_mult = up;
            g.percentageDamage_mult = up;
            g.size_mult = up;
            g.slow_mult = up;
            // The bullets flag lets a caller leave projectile count untouched.
            g.numberOfProjectiles_add = bullets ? Extra(gun.numberOfProjectiles) : 0;
            g.bursts_add = Extra(gun.bursts);
            g.reflects_add = Extra(gun.reflects);
            d.smartBounceAdd = Extra(gun.smartBounce);

            d.gunAmmoStatModifier.maxAmmo_add = Extra(ammo.maxAmmo);
            d.gunAmmoStatModifier.reloadTimeMultiplier_mult = fast;
            d.ammoRegMult = up;

            d.characterDataModifier.maxHealth_mult = up;
            // Only jumps beyond the first are scaled, so a player with a single jump gains none.
            d.characterDataModifier.numberOfJumps_add = Extra(data.jumps - 1);
            d.characterStatModifiersModifier.movementSpeed_mult = up;
            d.characterStatModifiersModifier.jump_mult = up;
            d.characterStatModifiersModifier.lifeSteal_mult = up;
            d.healthHandlerModifier.regen_mult = up;

            d.blockModifier.cdMultiplier_mult = fast;
            d.blockModifier.additionalBlocks_add = Extra(block.additionalBlocks);
            d.blockModifier.healing_mult = up;
            d.blockModifier.forceToAdd_mult = up;

            return d;
        }
    }

    /// <summary>
    /// Empty subclass so this card's bonus can be found and removed by type without touching other
    /// RoundBonus components.
    /// </summary>
    public class StrengthInNumbersBonus : RoundBonus { }
}
