/*
 * Defines a rare card that trades 20% HP for damage and reload speed and saves its holder from
 * killing blows. A Harmony prefix on HealthHandler.DoDamage first drops every hit during a save's
 * invulnerable window. On a lethal hit it asks TrySave, which spends one save per held copy, opens
 * a 2-second window and returns how much damage to let through. Saves and windows live in two
 * per-player tables on each peer. OnPointStart empties both; in the sandbox, adding the card or
 * reviving empties that player's count.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ModdingUtils.RoundsEffects;

namespace LanroRex.Cards
{
    /// <summary>
    /// First	* Reduces health by 20%
    ///         * Once per fight, a hit that would kill you leaves you at 1 HP instead
    /// Second	* Two saves per fight
    /// Third	* Three saves per fight
    /// </summary>
    public class LastStand : ChaosCard
    {
        public static CardInfo Card;
        public static readonly Color Gold = new Color(1f, 0.82f, 0.3f); // glow colour

        // Saves Used / expiry are client-local: each peer validates its own damage, so the count is its own too.
        private static readonly Dictionary<int, int> Used = new Dictionary<int, int>();
        /// <summary>
        /// Time.time at which each player's invulnerability ends.
        /// </summary>
        private static readonly Dictionary<int, float> SafeUntil = new Dictionary<int, float>();
        public const float Invulnerable = 2f;

        protected override string GetTitle()
        {
            return "Last Stand";
        }

        protected override string GetDescription()
        {
            return "Once per fight, a hit that would kill you leaves you at 1 HP instead. Then you're invulnerable for 2s.";
        }

        protected override GameObject GetCardArt()
        {
            return CardArt.Template<Art.LastStandArt>("Last Stand art");
        }

        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Rare;
        }

        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.DestructiveRed;
        }

        protected override CardInfoStat[] CardStats()
        {
            return new CardInfoStat[]
            {
                Stat("Invulnerable", "2s"),
                Stat("Damage", "+60%"),
                Stat("Reload time", "-30%"),
                Stat("HP", "-20%", false),
            };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // Multipliers matching the stat lines: 0.8 HP, 1.6 damage, 0.7 reload time.
            statModifiers.health = 0.8f;
            gun.damage = 1.6f;
            gun.reloadTime = 0.7f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Nobody gives points in a sandbox, so "once per fight" would otherwise mean once per session.
            if (TestTools.InSandbox) Recharge(player);
        }

        internal static IEnumerator OnPointStart(UnboundLib.GameModes.IGameModeHandler gm)
        {
            // Resets every player at once, dropping used saves and any running invulnerability.
            Used.Clear();
            SafeUntil.Clear();
            yield break;
        }

        internal static void Recharge(Player player)
        {
            // A missing entry reads as zero used in TrySave.
            Used.Remove(player.playerID);
        }

        internal static bool IsSafe(Player player)
        {
            return SafeUntil.TryGetValue(player.playerID, out float until) && Time.time < until;
        }

        /// <summary>Returns the damage magnitude to leave the player at, if the save triggers.</summary>
        internal static float? TrySave(Player player)
        {
            int count = ChaosCard.Count(player, Card);
            if (!Used.TryGetValue(player.playerID, out int used))
            {
                used = 0;
            }
            if (count == 0)
            {
                return null;
            }
            // Each copy is one save, so with 2 copies the third lethal hit in a point goes
            // through.
            if (used >= count)
            {
                LanroRex.Log.LogInfo($"Last Stand: player {player.playerID} took a killing blow with no save left ({used}/{count} used this point)");
                return null;
            }

            Used[player.playerID] = used + 1;
            SafeUntil[player.playerID] = Time.time + Invulnerable;
            LanroRex.Log.LogInfo($"Last Stand: player {player.playerID} saved ({used + 1}/{count} this point)");
            LanroRex.Instance.StartCoroutine(Glow(player));
            // This is the damage that leaves exactly 1 HP: health 30 gives 29. At 1 HP or less it
            // returns 0, which the patch turns into a skipped hit, still spending a save.
            return Mathf.Max(0f, player.data.health - 1f);
        }

        private static IEnumerator Glow(Player player)
        {
            SpriteRenderer ring = Sprites.Create("Last Stand ring", Sprites.Ring, player.transform.position, 1f, Gold, 60);
            for (float t = 0f; t < Invulnerable; t += Time.deltaTime)
            {
                // The ring ends early if the player is gone or dead.
                if (player == null || player.data.dead)
                {
                    break;
                }
                float scale = player.transform.localScale.x * 2.2f * (1f + 0.08f * Mathf.Sin(t * 20f));
                // Holds alpha 0.9, then fades linearly over the last 0.3s: at t 1.85 the alpha is
                // 0.9·0.15/0.3 = 0.45.
                float alpha = t < Invulnerable - 0.3f ? 0.9f : 0.9f * (Invulnerable - t) / 0.3f;
                ring.transform.position = player.transform.position;
                ring.transform.localScale = Vector3.one * scale;
                ring.color = new Color(Gold.r, Gold.g, Gold.b, alpha);
                yield return null;
            }
            Destroy(ring.gameObject);
        }
    }

    [HarmonyPatch(typeof(HealthHandler), "DoDamage")]
    internal static class LastStandDamagePatch
    {
        private static bool Prefix(HealthHandler __instance, ref Vector2 damage, bool lethal, bool ignoreBlock, CharacterData ___data)
        {
            Player player = ___data != null ? ___data.player : null;
            if (player == null || damage == Vector2.zero || !___data.isPlaying || ___data.dead || __instance.isRespawning
                || (___data.block.IsBlocking() && !ignoreBlock))
            {
                return true; // let the game do its own validity checks and no-op logging
            }

            // While invulnerable a hit counts as no damage at all: whatever else runs on a hit
            // shouldn't fire against an attack that did nothing.
            if (LastStand.IsSafe(player))
            {
                return false;
            }

            // The save fires only when the hit would take health strictly below zero. For example,
            // 30 HP hit by 50 gives -20, so the save is spent and the hit is scaled to 29 in the
            // same direction.
            if (lethal && ___data.health - damage.magnitude < 0f && LastStand.TrySave(player) is float left)
            {
                damage = damage.normalized * left;
                // A zero vector leaves nothing to deal, so the original DoDamage is skipped.
                return damage != Vector2.zero;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(HealthHandler), "Revive")]
    internal static class LastStandRevivePatch
    {
        /// <summary>
        /// Applies only in the sandbox, like OnAddCard. In fights, saves come back only when
        /// OnPointStart clears the table.
        /// </summary>
        private static void Postfix(CharacterData ___data)
        {
            if (TestTools.InSandbox && ___data != null && ___data.player != null)
            {
                LastStand.Recharge(___data.player);
            }
        }
    }
}
