/*
 * Tracks Fire Up! kill stacks per playerID and turns them into a FireUpBonus component. A kill is
 * detected on the victim's owner and broadcast by RPC, so every client adds the stacks and
 * reapplies the bonus. Game-mode hooks clear all stacks at game start, halve losers' stacks at
 * point end, reapply bonuses shortly after round start and clear damage sources at point start.
 * Apply always discards the old bonus before building a new one from the current count.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    // Every kill adds a stack. Stacks make you stronger, with no cap. Losing a point cuts them
    // in half. Stacks reset when a new game starts.
    public class FireUp : ChaosCard
    {
        public static CardInfo Card;

        public const float PerStack = 0.12f;
        public const float Delay = 0.5f;
        /// <summary>
        /// The stacks are static and keyed by playerID. They therefore outlive card removal and
        /// persist until OnGameStart clears them.
        /// </summary>
        private static readonly Dictionary<int, int> Stacks = new Dictionary<int, int>();

        protected override string GetTitle() => "Fire Up!";

        protected override string GetDescription() => "Every kill makes you stronger, with no limit. Losing a fight halves your stacks.";

        protected override GameObject GetCardArt() => CardArt.Template<Art.FireUpArt>("Fire Up! art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;

        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("DMG per kill", "+12%"),
            Stat("Speed per kill", "+12%"),
            Stat("ATK SPD per kill", "+12%"),
            Stat("HP per kill", "+12%"),
        };

        public static int StacksOf(Player player)
        {
            // A null or unknown player has 0 stacks.
            return player != null && Stacks.TryGetValue(player.playerID, out int n) ? n : 0;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            player.gameObject.GetOrAddComponent<FireUpMono>();
            // The bonus is applied two frames later, not right away.
            LanroRex.Instance.ExecuteAfterFrames(2, () => Apply(player));
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            if (ChaosCard.Count(player, Card) <= 1)
            {
                RemoveBonus(player);
                Destroy(player.GetComponent<FireUpMono>());
            }
        }

        internal static IEnumerator OnGameStart(IGameModeHandler gm)
        {
            Stacks.Clear();
            yield break;
        }

        // Losing the point halves your stacks, rounded down.
        internal static IEnumerator OnPointEnd(IGameModeHandler gm)
        {
            // A null winner list counts as no winners, so every player holding stacks is halved.
            int[] winners = gm.GetPointWinners() ?? new int[0];
            foreach (Player player in PlayerManager.instance.players)
            {
                int before = StacksOf(player);
                if (before > 0 && !winners.Contains(player.teamID))
                {
                    // The halving uses integer division: 5 becomes 2 and 1 becomes 0.
                    Stacks[player.playerID] = before / 2;
                    LanroRex.Log.LogInfo($"Fire Up!: player {player.playerID} lost the point, {before} -> {before / 2} stacks");
                    Apply(player);
                }
            }
            yield break;
        }

        internal static IEnumerator OnRoundStart(IGameModeHandler gm)
        {
            // Bonuses are reapplied Delay seconds after round start, for every player holding the
            // card.
            LanroRex.Instance.ExecuteAfterSeconds(Delay, () =>
            {
                foreach (Player player in PlayerManager.instance.players)
                {
                    if (ChaosCard.Count(player, Card) > 0)
                    {
                        Apply(player);
                    }
                }
            });
            yield break;
        }

        // Clear the last damage source so an old hit can't count for a fresh exchange.
        internal static IEnumerator OnPointStart(IGameModeHandler gm)
        {
            foreach (Player player in PlayerManager.instance.players)
            {
                // Without this, a death early in a point could be credited to whoever last hit the
                // victim in the previous point.
                player.data.lastSourceOfDamage = null;
            }
            yield break;
        }

        internal static void OnDeath(Player victim)
        {
            Player killer = victim.data.lastSourceOfDamage;
            // Self-kills, team kills, unattributed deaths and killers without the card give no
            // stack.
            if (killer == null || killer == victim || killer.teamID == victim.teamID || ChaosCard.Count(killer, Card) == 0)
            {
                return;
            }
            NetworkingManager.RPC(typeof(FireUp), nameof(RPCA_Kill), killer.playerID);
        }

        [UnboundRPC]
        private static void RPCA_Kill(int killerId)
        {
            Player player = PlayerManager.instance.players.Find(p => p.playerID == killerId);
            int copies = ChaosCard.Count(player, Card);
            if (copies == 0)
            {
                return;
            }
            // Each kill adds one stack per copy of the card, so two copies earn 2 per kill.
            Stacks[killerId] = StacksOf(player) + copies;
            LanroRex.Log.LogInfo($"Fire Up!: player {killerId} got a kill, {Stacks[killerId]} stacks");
            Apply(player);
            FireUpMono flame = player.GetComponent<FireUpMono>();
            if (flame != null)
            {
                flame.Pop();
            }
        }

        private static void RemoveBonus(Player player)
        {
            var bonus = player.GetComponent<FireUpBonus>();
            if (bonus != null)
            {
                bonus.Revert();
                Destroy(bonus);
            }
        }

        private static void Apply(Player player)
        {
            if (player == null || ChaosCard.Count(player, Card) == 0)
            {
                return;
            }
            // The old bonus is removed first so bonuses never pile up. With 0 stacks the player
            // ends with no bonus.
            RemoveBonus(player);
            int stacks = StacksOf(player);
            if (stacks == 0)
            {
                return;
            }
            // 3 stacks give m = 1.36. Damage, movement speed and max health get 1.36, and the
            // attack speed multiplier gets 1/1.36, about 0.735.
            float m = 1f + PerStack * stacks;
            FireUpBonus bonus = player.gameObject.AddComponent<FireUpBonus>();
            bonus.gunStatModifier.damage_mult = m;
            bonus.gunStatModifier.attackSpeed_mult = 1f / m;
            bonus.characterStatModifiersModifier.movementSpeed_mult = m;
            bonus.characterDataModifier.maxHealth_mult = m;
        }
    }
}
