/*
 * Tracks, per playerID, how many points in a row each player has gone without their team winning,
 * and turns that streak into a stat bonus for holders of this card. OnPointEnd updates the streaks
 * from the point's winning teams. Half a second after each point starts, OnPointStart rebuilds the
 * bonus for every holder, and adding a copy rebuilds it as well. Apply removes the previous
 * UnderdogBonus before anything else, so strength is recomputed from the current copy count
 * instead of stacking. OnGameStart clears all streaks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LanroRex.Effects;
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards
{
    // After 3 points in a row without winning one, you get +100% damage,
    // +100% movement speed, +1 block, and a 35% shorter block cooldown.
    // Winning a point resets the count and ends it; each copy strengthens it.
    public class Underdog : ChaosCard
    {
        public static CardInfo Card;

        /// <summary>
        /// Streak length at which the bonus turns on; it stays on for longer streaks.
        /// </summary>
        public const int LossesNeeded = 3;
        public const float Damage = 1.0f;
        public const float MoveSpeed = 1.0f;
        /// <summary>
        /// Cooldown multiplier per copy, applied as a power; 0.65 is the -35% shown on the card.
        /// </summary>
        public const float BlockCooldown = 0.65f;
        public const int ExtraBlocks = 1;

        // Consecutive points each player has lost.
        private static readonly Dictionary<int, int> Losses = new Dictionary<int, int>();

        protected override string GetTitle() { return "Underdog"; }
        protected override string GetDescription()
        {
            return "After losing 3 fights in a row, until you win one:";
        }
        protected override GameObject GetCardArt() { return CardArt.Template<Art.UnderdogArt>("Underdog art"); }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Uncommon; }
        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.ColdBlue;
        }
        protected override CardInfoStat[] CardStats()
        {
            return new[]
            {
                Stat("Damage", "+100%", true),
                Stat("Speed", "+100%", true),
                Stat("Block", "+1", true),
                Stat("Block CD", "-35%", true),
            };
        }

        // Points this player has lost in a row.
        public static int LossesOf(Player player)
        {
            int losses;
            // A player with no entry yet, or a null player, counts as 0.
            return player != null && Losses.TryGetValue(player.playerID, out losses) ? losses : 0;
        }

        // Whether the underdog bonus is currently in effect.
        public static bool Active(Player player)
        {
            // Needs at least one copy; with 2 losses in a row the bonus is still off, and with 3
            // or more it is on.
            return ChaosCard.Count(player, Card) > 0 && LossesOf(player) >= LossesNeeded;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Rebuilds the bonus two frames after the card is added, without the shout.
            LanroRex.Instance.ExecuteAfterFrames(2, () => Apply(player, false));
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // With more than one copy, the bonus keeps its old strength until the next rebuild.
            if (ChaosCard.Count(player, Card) <= 1) { RemoveBonus(player); }
        }

        // Back to nothing over at the start of a game.
        internal static IEnumerator OnGameStart(UnboundLib.GameModes.IGameModeHandler gm)
        {
            Losses.Clear();
            yield break;
        }

        // After each point, reset the winners' count and add one for everyone else.
        internal static IEnumerator OnPointEnd(UnboundLib.GameModes.IGameModeHandler gm)
        {
            // Winners are team IDs; a null result counts as nobody winning, so every player's
            // streak grows.
            int[] winners = gm.GetPointWinners() ?? new int[0];
            foreach (Player player in PlayerManager.instance.players)
            {
                // Every player gets an entry, holder or not, so a streak is already counting
                // before the card is picked up.
                Losses[player.playerID] = winners.Contains(player.teamID) ? 0 : LossesOf(player) + 1;
            }
            yield break;
        }

        internal static IEnumerator OnPointStart(UnboundLib.GameModes.IGameModeHandler gm)
        {
            // Shortly after the point starts, apply the bonus to every holder.
            LanroRex.Instance.ExecuteAfterSeconds(0.5f, () =>
            {
                foreach (Player player in PlayerManager.instance.players)
                {
                    if (ChaosCard.Count(player, Card) > 0) { Apply(player, true); }
                }
            });
            yield break;
        }

        private static void RemoveBonus(Player player)
        {
            UnderdogBonus bonus = player.GetComponent<UnderdogBonus>();
            if (bonus != null)
            {
                bonus.Revert();
                UnityEngine.Object.Destroy(bonus);
            }
        }

        private static void Apply(Player player, bool shout)
        {
            if (player == null) { return; }

            // Recorded before removal so the shout below plays only when the bonus newly turns on.
            bool had = player.GetComponent<UnderdogBonus>() != null;
            RemoveBonus(player);
            // After the removal above, an inactive player is left with no bonus at all.
            if (!Active(player)) { return; }

            int copies = ChaosCard.Count(player, Card);
            var bonus = player.gameObject.AddComponent<UnderdogBonus>();
            // Damage and speed grow linearly with copies and the cooldown multiplies: 2 copies
            // give damage and speed ×3, +2 blocks and cooldown ×0.4225.
            bonus.gunStatModifier.damage_mult = 1f + Damage * copies;
            bonus.characterStatModifiersModifier.movementSpeed_mult = 1f + MoveSpeed * copies;
            bonus.blockModifier.additionalBlocks_add = ExtraBlocks * copies;
            bonus.blockModifier.cdMultiplier_mult = Mathf.Pow(BlockCooldown, copies);

            LanroRex.Log.LogInfo(string.Format("Underdog: player {0} lost {1} points in a row, active ({2} copies)",
                player.playerID, LossesOf(player), copies));
            if (shout && !had) { LanroRex.Instance.StartCoroutine(Shout(player)); }
        }

        private static IEnumerator Shout(Player player)
        {
            var red = new Color(1f, 0.25f, 0.2f);
            TextMesh shout = WorldText.Create("Underdog shout", Loc.T("UNDERDOG!"), player.transform.position,
                red, 0.08f, 101, TextAnchor.MiddleCenter);
            // Runs for 2 s of scaled time, or until the player is gone, keeping the text 2.8 units
            // above the player with a small jitter.
            for (float t = 0f; t < 2f && player != null; t += Time.deltaTime)
            {
                shout.transform.position = player.transform.position + Vector3.up * 2.8f
                    + (Vector3)(UnityEngine.Random.insideUnitCircle * 0.05f);
                // Alpha stays at 1 until the last 0.4 s, then fades: at t = 1.8 it is 0.5.
                shout.color = new Color(red.r, red.g, red.b, Mathf.Clamp01((2f - t) / 0.4f));
                yield return null;
            }
            UnityEngine.Object.Destroy(shout.gameObject);
        }
    }

    /// <summary>
    /// An empty subclass gives this card its own component type, so GetComponent finds only
    /// Underdog's bonus.
    /// </summary>
    public class UnderdogBonus : RoundBonus
    {
    }
}
