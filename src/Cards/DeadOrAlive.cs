using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LanroRex.Art;
using LanroRex.Core;
using UnboundLib.GameModes;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>
    /// Dead or Alive: whoever leads the game right now takes extra damage.
    /// </summary>
    /// <remarks>
    /// The leaders are the teams that lead the standings: most rounds won,
    /// then most points. If everyone is tied there is no leader and nothing
    /// happens.
    ///
    /// Copies stack: every copy held by any player adds +25% damage taken for
    /// the leaders, and a red WANTED poster hangs over each wanted player
    /// until the point ends.
    /// </remarks>
    public class DeadOrAlive : ChaosCard
    {
        /// <summary>
        /// The wanted player's poster red.
        /// </summary>
        public static readonly Color Red = new Color(0.9f, 0.15f, 0.1f);

        /// <summary>
        /// Assigned by Loader.PrepareCards.
        /// </summary>
        public static CardInfo Card;

        /// <summary>
        /// The damage the wanted player takes over what it should: +25% per
        /// stacked copy.
        /// </summary>
        public const float ExtraDamageTaken = 0.25f;

        /// <summary>
        /// Bumped at every point start and end. Each poster keeps the value from its own point and
        /// stops once this changes.
        /// </summary>
        private static int _point;

        /// <summary>
        /// Gives the stacked multiplier for wanted players and 1 for everyone else, including a
        /// null player.
        /// </summary>
        internal static float DamageTakenBy(Player player)
        {
            if (player != null && Wanted.Contains(player.playerID))
                return _multiplier;
            return 1f;
        }

        internal static IEnumerator OnPointStart(IGameModeHandler gm)
        {
            // Bumping here as well stops last point's posters even if OnPointEnd did not run
            // between points.
            _point++;
            Wanted.Clear();

            // Copies from every player count, not only the leaders' own. Three copies in play give
            // 1 + 0.25 × 3 = 1.75.
            int copies = PlayerManager.instance.players.Sum(p => ChaosCard.Count(p, Card));
            _multiplier = 1f + ExtraDamageTaken * copies;
            // With no copies or no game mode, Wanted stays empty, so everyone takes normal damage.
            if (copies == 0 || gm == null)
                yield break;

            // Standings: rounds won, then points. Ties at the top all lead.
            var teams = PlayerManager.instance.players.Select(p => p.teamID).Distinct()
                .Select(team => (team, score: gm.GetTeamScore(team))).ToList();
            // copies > 0 means there is at least one player, so teams is never empty here and
            // First() cannot throw.
            var best = teams
                .OrderByDescending(t => t.score.rounds)
                .ThenByDescending(t => t.score.points)
                .First().score;
            var leaders = teams
                .Where(t => t.score.rounds == best.rounds && t.score.points == best.points)
                .Select(t => t.team)
                .ToList();
            // This also covers a game with a single team, which is never ahead of anyone.
            if (leaders.Count == teams.Count)
                yield break; // nobody is ahead of anyone

            // Captured for the posters so that a later _point value ends them.
            int point = _point;
            foreach (var player in PlayerManager.instance.players.Where(p => leaders.Contains(p.teamID)))
            {
                Wanted.Add(player.playerID);
                LanroRex.Log.LogInfo($"Dead or Alive: player {player.playerID} is wanted (+{(_multiplier - 1f) * 100f:0}% damage taken, {copies} copies)");
                LanroRex.Instance.StartCoroutine(Poster(player, point));
            }
        }

        internal static IEnumerator OnPointEnd(IGameModeHandler gm)
        {
            // Clearing Wanted here returns damage to normal between points, not only at the next
            // start.
            _point++;
            Wanted.Clear();
            yield break;
        }

        /// <summary>
        /// A red WANTED hanging over the player's head until the round ends.
        /// </summary>
        private static IEnumerator Poster(Player player, int point)
        {
            var label = WorldText.Create("Dead or Alive poster", Loc.T("WANTED"), player.transform.position,
                Red, 0.07f, 101, TextAnchor.MiddleCenter);
            // The loop ends when the player object is destroyed or the point changes.
            while (player != null && _point == point)
            {
                // The offset grows with the player's scale. At scale 1 the poster sits 2.6 above
                // the player's position.
                label.transform.position = player.transform.position
                    + (Vector3)(Vector2.up * (1.6f + player.transform.localScale.x));
                // While the player is dead the poster is hidden rather than destroyed, so it
                // returns on revive within the same point.
                label.gameObject.SetActive(!player.data.dead);
                yield return null;
            }
            UnityEngine.Object.Destroy(label.gameObject);
        }

        protected override string GetTitle() => "Dead or Alive";
        protected override string GetDescription() => "Whoever leads the game takes +25% damage from everyone.";
        protected override GameObject GetCardArt() => CardArt.Template<DeadOrAliveArt>("Dead or Alive art");
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;

        protected override CardInfoStat[] CardStats() => new[]
        {
            ChaosCard.Stat("Damage", "+25%", positive: true),
            ChaosCard.Stat("Bullet speed", "+40%", positive: true),
            ChaosCard.Stat("Leader takes", "+25%", positive: true),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // These multipliers match the card's +25% damage and +40% bullet speed stat lines.
            gun.damage = 1.25f;
            gun.projectileSpeed = 1.4f;
        }

        private static readonly HashSet<int> Wanted = new HashSet<int>();
        private static float _multiplier = 1f;
    }

    /// <summary>
    /// The patch that makes Dead or Alive cost what it says.
    /// </summary>
    [HarmonyPatch(typeof(HealthHandler), "DoDamage")]
    internal static class DeadOrAliveDamagePatch
    {
        /// <summary>
        /// High priority makes this prefix run before normal-priority prefixes on DoDamage, so they
        /// see the scaled damage.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Prefix(ref Vector2 damage, CharacterData ___data)
        {
            // Scaling the vector keeps its direction and scales its length by the multiplier.
            if (___data != null)
                damage *= DeadOrAlive.DamageTakenBy(___data.player);
        }
    }
}
