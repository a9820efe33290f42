/*
 * Keeps a player alive for a short rage when they would die, then makes them explode. The death
 * patch calls TryRage, which cancels the death once per point for each player holding the card,
 * marks the player as raging and starts RageFor. While the player rages, Harmony prefixes block
 * their damage, shooting and blocking, and RageFor hides their body, speeds them up and draws a
 * pulsing glow and ghost. After RageTime the owning client broadcasts RPCA_Blast, which damages
 * nearby enemies and schedules DieAfter to finish the death; RageFor kills the player itself if
 * the wait runs out first. Static sets keyed by playerID and a shared point counter let stale
 * coroutines see that their point is over.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace LanroRex.Cards
{
    public class DenialOfDeath : ChaosCard
    {
        /// <summary>
        /// Matched against a player's cards by Count in TryRage, so the player needs at least one
        /// copy for the rage to trigger.
        /// </summary>
        public static CardInfo Card;
        /// <summary>
        /// Red shared by the rage glow and the blast ring; its RGB is reused with an alpha that
        /// changes each frame.
        /// </summary>
        public static readonly Color Rage = new Color(1f, 0.12f, 0.08f);
        public const float RageTime = 4f;
        /// <summary>
        /// Multiplied into movementSpeed when the rage starts and divided back out when RageFor
        /// ends, so the two steps cancel.
        /// </summary>
        public const float RageSpeed = 1.3f;
        public const float BlastRadius = 6f;
        /// <summary>
        /// Blast damage is the owner's estimated DPS times this, e.g. an estimate of 100 gives 150
        /// damage.
        /// </summary>
        public const float BlastDps = 1.5f;
        public const float DeathDelay = 0.25f;
        /// <summary>
        /// Extra time RageFor keeps looping past RageTime while it waits for the blast RPC; if
        /// nothing ends it by RageTime + BlastWait (7s), RageFor kills the player itself.
        /// </summary>
        private const float BlastWait = 3f;

        /// <summary>
        /// Increased at both the start and the end of every point; coroutines capture it and stop
        /// when it no longer matches, so leftovers from a finished point don't act in the next one.
        /// </summary>
        private static int _point;
        /// <summary>
        /// Players who have already raged this point; cleared only at point start, or on revive in
        /// the sandbox, which limits the rage to once per point.
        /// </summary>
        private static readonly HashSet<int> Used = new HashSet<int>();
        /// <summary>
        /// Players who are raging right now; the damage, shoot and block patches read it through
        /// IsRaging.
        /// </summary>
        private static readonly HashSet<int> Raging = new HashSet<int>();
        /// <summary>
        /// Players whose blast has gone off and who are waiting on DieAfter; RageFor keeps looping
        /// while a player is in this set.
        /// </summary>
        private static readonly HashSet<int> Blown = new HashSet<int>();

        protected override string GetTitle() { return "Denial of Death"; }
        protected override string GetDescription() { return "When you die, you rage for 4s: you can't shoot or be hurt, but you run faster. Then you blow up.\n<color=#FFD24A>Combo with Adrenaline</color>"; }
        protected override GameObject GetCardArt() { return CardArt.Template<global::LanroRex.Art.DenialOfDeathArt>("Denial of Death art"); }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Uncommon; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DestructiveRed; }

        /// <summary>
        /// Display text only; the real values are set in SetupCard.
        /// </summary>
        protected override CardInfoStat[] CardStats()
        {
            return new[]
            {
                Stat("Death blast", "150% DPS", true),
                Stat("Rage speed", "+30%", true),
                Stat("Damage", "+40%", true),
                Stat("DMG taken over", "2s", true),
                Stat("HP", "-20%", false),
            };
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // Multipliers: 1.4 is the +40% damage and 0.8 is the -20% HP shown on the card.
            gun.damage = 1.4f;
            statModifiers.secondsToTakeDamageOver = 2f;
            statModifiers.health = 0.8f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            Combos.MergeSoon(player);
        }

        /// <summary>
        /// Point-start hook: advancing _point makes any running RageFor or DieAfter stop, and
        /// clearing Used gives every player a fresh rage.
        /// </summary>
        internal static IEnumerator OnPointStart(UnboundLib.GameModes.IGameModeHandler gm)
        {
            _point++;
            Used.Clear();
            Raging.Clear();
            Blown.Clear();
            yield break;
        }

        /// <summary>
        /// Point-end hook: it advances _point and drops the rage state but keeps Used, which is
        /// cleared at the next point start.
        /// </summary>
        internal static IEnumerator OnPointEnd(UnboundLib.GameModes.IGameModeHandler gm)
        {
            _point++;
            Raging.Clear();
            Blown.Clear();
            yield break;
        }

        internal static bool IsRaging(Player player)
        {
            // Accepts a null player, so the patches can pass one straight from a gun or from
            // character data.
            return player != null && Raging.Contains(player.playerID);
        }

        /// <summary>Called from the death patch. Returns true when the death is cancelled.</summary>
        internal static bool TryRage(Player player, CharacterData data)
        {
            int id = player.playerID;
            // A second death while already raging is swallowed, which keeps the player alive until
            // RageFor or DieAfter removes them from Raging and calls the die method.
            if (Raging.Contains(id))
            {
                return true;
            }
            // With no copy of the card, or once the rage is used this point, the death goes ahead.
            if (Count(player, Card) == 0 || Used.Contains(id))
            {
                return false;
            }

            Used.Add(id);
            Raging.Add(id);
            // Raises health to at least 1, so the living player isn't left at zero or below.
            data.health = Mathf.Max(1f, data.health);
            LanroRex.Log.LogInfo($"Denial of Death: player {id} refuses to die, rage for {RageTime}s");
            // Passes the current point so the coroutine can tell when the point changes under it.
            LanroRex.Instance.StartCoroutine(RageFor(player, _point));
            return true;
        }

        /// <summary>Hides a player's body and gun, and restores them later.</summary>
        internal class HideBody
        {
            /// <summary>
            /// When true, canvases are left visible and only renderers are hidden.
            /// </summary>
            private readonly bool _keepBars;
            private readonly List<Transform> _roots = new List<Transform>();
            /// <summary>
            /// Holds only the components this object turned off itself, so Restore turns those back
            /// on and leaves alone any that were already off.
            /// </summary>
            private readonly HashSet<Renderer> _renderers = new HashSet<Renderer>();
            private readonly HashSet<Canvas> _canvases = new HashSet<Canvas>();

            public HideBody(Player player, bool keepBars = false)
            {
                _keepBars = keepBars;
                _roots.Add(player.transform);
                var gun = player.data.weaponHandler != null ? player.data.weaponHandler.gun : null;
                // The gun's root is added only when it isn't the player's own transform, because
                // otherwise the player root already covers it.
                if (gun != null && gun.transform.root != player.transform)
                {
                    _roots.Add(gun.transform.root);
                }
                Apply();
            }

            /// <summary>
            /// RageFor calls this every frame, so renderers turned on since the last call are
            /// hidden again; the sets ignore repeats.
            /// </summary>
            public void Apply()
            {
                foreach (var root in _roots)
                {
                    if (root == null) continue;
                    // Passing true includes inactive children, so objects that become active later
                    // are still caught.
                    foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r.enabled) { r.enabled = false; _renderers.Add(r); }
                    }
                    foreach (var c in root.GetComponentsInChildren<Canvas>(true))
                    {
                        if (c.enabled && !_keepBars) { c.enabled = false; _canvases.Add(c); }
                    }
                }
            }

            /// <summary>
            /// The null checks skip components destroyed while hidden; clearing the sets lets the
            /// same instance hide things again later.
            /// </summary>
            public void Restore()
            {
                foreach (var r in _renderers) { if (r != null) r.enabled = true; }
                foreach (var c in _canvases) { if (c != null) c.enabled = true; }
                _renderers.Clear();
                _canvases.Clear();
            }
        }

        private static IEnumerator RageFor(Player player, int point)
        {
            // Kept in a local so the speed can still be divided back after the loop, whatever made
            // it end.
            var stats = player.data.stats;
            stats.movementSpeed *= RageSpeed;

            var hideBody = new HideBody(player);

            // puff, red aura, ghost sprite, flicker + jitter
            Smoke.Puff(player.transform.position, 1.2f);
            var loop = Sounds.PlayLoop(Sounds.DenialLoop, player.transform.position, 1f, 1f);
            var glow = Sprites.Create("Denial of Death rage", Sprites.Circle, player.transform.position, 1f, Rage, 61);

            var ghostSprite = CardArt.Sprite("ghost");
            var ghost = Sprites.Create("Denial of Death ghost", ghostSprite, player.transform.position, 1f, Color.white, 62);
            // Falls back to 1 when the ghost art is missing, so the scale below never divides by
            // zero.
            float spriteHeight = ghostSprite != null ? ghostSprite.bounds.size.y : 1f;

            float blink = 0f;
            float facing = 1f;
            Vector3 last = player.transform.position;
            bool sent = false;
            // Runs for up to RageTime + BlastWait seconds, and longer while the player is in Blown
            // so DieAfter can finish; the checks below can end it early.
            for (float t = 0f; (t < RageTime + BlastWait) || Blown.Contains(player.playerID); t += Time.deltaTime)
            {
                // Ends on a new point, when the rage was cleared (by RPCA_Blast, DieAfter or a
                // revive), or once the player is dead.
                if (player == null || point != _point || !Raging.Contains(player.playerID) || player.data.dead)
                {
                    break;
                }

                // the owner's client sends the blast once the rage time is up
                if (t >= RageTime && !sent)
                {
                    sent = true;
                    // Only the owning client sends, so the RPC comes from one client and every
                    // client runs RPCA_Blast with the same position and damage.
                    if (player.data.view.IsMine)
                    {
                        // Damage is fixed by the owner when sending, e.g. an estimate of 80 DPS
                        // gives 80 × 1.5 = 120 damage.
                        float dps = PlayerDps.Estimate(player);
                        NetworkingManager.RPC(typeof(DenialOfDeath), nameof(RPCA_Blast), player.playerID, (Vector2)player.transform.position, dps * BlastDps);
                    }
                }

                // Hides anything turned on since the last frame, including during the wait after
                // the blast.
                hideBody.Apply();

                // after the blast: hide the effects and wait for the delayed death
                if (Blown.Contains(player.playerID))
                {
                    glow.enabled = false;
                    ghost.enabled = false;
                    if (loop != null)
                    {
                        Object.Destroy(loop.gameObject);
                        loop = null;
                    }
                    yield return null;
                    continue;
                }

                // k runs from 0 to 1 over RageTime, e.g. t = 2 gives k = 0.5.
                float k = Mathf.Clamp01(t / RageTime);
                // The blink rate rises from 2 to 14 cycles per second with k squared; at k = 0.5
                // it is Lerp(2, 14, 0.25) = 5.
                blink += Time.deltaTime * Mathf.Lerp(2f, 14f, k * k);
                // Each cycle is bright for its first half and dim for its second half.
                bool on = blink % 1f < 0.5f;
                // Stays 1 until one second before RageTime, then grows linearly to 1.5 at
                // RageTime; e.g. t = 3.5 gives 1 + 0.5 × 0.5 = 1.25.
                float swell = 1f + 0.5f * Mathf.Clamp01((t - RageTime + 1f) / 1f);

                float baseScale = player.transform.localScale.x;
                var pos = player.transform.position;
                float dir = pos.x - last.x;
                // Facing changes only when the player moved more than 0.002 sideways this frame,
                // so standing still keeps the last direction.
                if (Mathf.Abs(dir) > 0.002f)
                {
                    facing = Mathf.Sign(dir);
                }
                last = pos;
                // A vertical bob of ±0.12 times the player scale; the random jitter grows with k
                // squared up to ±0.06 times the scale at the end of the rage.
                float bob = Mathf.Sin(t * 6f) * 0.12f * baseScale;
                float jitter = k * k * 0.06f * baseScale;
                var jit = new Vector3(Random.Range(-jitter, jitter), bob + Random.Range(-jitter, jitter), 0f);

                glow.transform.position = pos + jit;
                glow.transform.localScale = Vector3.one * baseScale * 1.9f * swell;
                // Bright frames fade in from alpha 0.3 to 0.55 as k rises; dim frames drop to
                // 0.06.
                glow.color = new Color(Rage.r, Rage.g, Rage.b, on ? Mathf.Lerp(0.3f, 0.55f, k) : 0.06f);

                // The ghost is made 1.6 player scales tall, and dividing by spriteHeight turns
                // that into a scale; e.g. baseScale 1, swell 1 and a sprite 2 units tall give s =
                // 0.8.
                float h = baseScale * 1.6f * swell;
                float s = h / spriteHeight;
                ghost.transform.position = pos + jit;
                // A negative x scale mirrors the ghost so it faces the way the player last moved.
                ghost.transform.localScale = new Vector3(s * facing, s, 1f);
                // Sways up to 6 degrees, mirrored along with facing.
                ghost.transform.rotation = Quaternion.Euler(0f, 0f, -facing * Mathf.Sin(t * 3f) * 6f);
                ghost.color = on ? new Color(1f, 0.25f, 0.2f) : new Color(1f, 0.75f, 0.72f);

                yield return null;
            }

            Object.Destroy(glow.gameObject);
            Object.Destroy(ghost.gameObject);
            if (loop != null)
            {
                Object.Destroy(loop.gameObject);
            }

            // Undoes the hiding and the speed boost however the loop ended.
            hideBody.Restore();
            if (stats != null)
            {
                stats.movementSpeed /= RageSpeed;
            }
            // the rage ran out without the delayed death finishing it: kill the player here
            if (player != null && point == _point && Raging.Remove(player.playerID) && !player.data.dead)
            {
                // Raging.Remove runs just before this, so the death patch's TryRage no longer
                // cancels the call; Used still holds the id, so TryRage returns false and the
                // death goes through.
                Traverse.Create(player.data.healthHandler).Method("RPCA_Die", new Vector2(0f, 1f)).GetValue();
            }
        }

        [UnboundRPC]
        private static void RPCA_Blast(int playerId, Vector2 at, float damage)
        {
            var player = PlayerManager.instance.players.FirstOrDefault(p => p != null && p.playerID == playerId);
            // a blast for a player who is not raging, or who already blew up, only clears the rage
            if (player == null || !Raging.Contains(playerId) || !Blown.Add(playerId))
            {
                Raging.Remove(playerId);
                return;
            }

            LanroRex.Log.LogInfo($"Denial of Death: player {playerId} blows up ({damage:F0} damage)");
            // The explosion visuals play on every client, whichever players are hit.
            LanroRex.Instance.StartCoroutine(Boom(at));
            foreach (var other in PlayerManager.instance.players.ToList())
            {
                // Each client damages only the enemies it owns (view.IsMine), so each victim is
                // hit once by its own client; teammates and the exploding player are skipped.
                if (other == null || other == player || other.teamID == player.teamID || other.data.dead || !other.data.view.IsMine)
                {
                    continue;
                }
                // Range is measured from the position in the RPC, not from where the owner is now.
                if (Vector2.Distance(other.transform.position, at) > BlastRadius)
                {
                    continue;
                }
                // walls block the blast
                if (AchooMono.BehindWall(at, other.transform.position, null))
                {
                    continue;
                }
                var toOther = (Vector2)other.transform.position - at;
                // Uses straight up when the victim stands on the blast point, instead of a
                // zero-length direction.
                var dir = toOther.sqrMagnitude > 0.0001f ? toOther.normalized : Vector2.up;
                // The direction is scaled by the damage, and the exploding player is passed as the
                // damage source.
                other.data.healthHandler.CallTakeDamage(dir * damage, at, null, player, true);
            }
            // a brief beat before the owner dies
            LanroRex.Instance.StartCoroutine(DieAfter(player, _point));
        }

        private static IEnumerator DieAfter(Player owner, int point)
        {
            yield return new WaitForSeconds(DeathDelay);
            // Blown is cleared even when the method returns early, so the RageFor loop, which
            // keeps running while the player is in Blown, can end.
            Blown.Remove(owner != null ? owner.playerID : -1);
            // Removing from Raging before dying stops TryRage from cancelling this death; if
            // RageFor already ended the rage or the point changed, nothing happens here.
            if (owner == null || point != _point || !Raging.Remove(owner.playerID) || owner.data.dead)
            {
                yield break;
            }
            Traverse.Create(owner.data.healthHandler).Method("RPCA_Die", new Vector2(0f, 1f)).GetValue();
        }

        /// <summary>
        /// Visual only: over 0.45s a ring grows from scale 1 to 12 and fades out while an orange
        /// flash shrinks from 8.4 to 1 and fades.
        /// </summary>
        private static IEnumerator Boom(Vector2 center)
        {
            Sounds.Play(Sounds.DenialBlowUp, center, 1f, 1f);
            GamefeelManager.GameFeel(Vector2.up * 6f);
            Smoke.Puff(center, 2f);
            var orange = new Color(1f, 0.55f, 0.15f);
            var ring = Sprites.Create("Denial of Death ring", Sprites.Ring, center, 0.1f, Rage, 55);
            var core = Sprites.Create("Denial of Death flash", Sprites.Circle, center, 0.1f, orange, 56);

            for (float t = 0f; t < 0.45f; t += Time.deltaTime)
            {
                float k = t / 0.45f;
                // The square root makes the ring expand fast at first; at k = 0.5 its scale is 1 +
                // 11 × 0.707 ≈ 8.8.
                ring.transform.localScale = Vector3.one * Mathf.Lerp(1f, 12f, Mathf.Sqrt(k));
                ring.color = new Color(Rage.r, Rage.g, Rage.b, 1f - k);
                core.transform.localScale = Vector3.one * Mathf.Lerp(8.4f, 1f, k);
                core.color = new Color(orange.r, orange.g, orange.b, 0.85f * (1f - k));
                yield return null;
            }
            Object.Destroy(ring.gameObject);
            Object.Destroy(core.gameObject);
        }

        /// <summary>Called when a player is revived, so a stray rage can't be stuck on them.</summary>
        internal static void OnRevive(Player player)
        {
            Raging.Remove(player.playerID);
            Blown.Remove(player.playerID);
            // Only in the sandbox does a revive also give the rage back; in a match Used keeps it
            // spent until the next point.
            if (TestTools.InSandbox)
            {
                Used.Remove(player.playerID);
            }
        }
    }

    [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.RPCA_Die))]
    internal static class DenialDeathPatch
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(CharacterData ___data)
        {
            var player = ___data != null ? ___data.player : null;
            // Missing players, characters not playing and characters already dead go straight to
            // the normal death.
            if (player == null || !___data.isPlaying || ___data.dead)
            {
                return true;
            }
            // BorrowedTime gets the first chance to cancel the death; the rage is tried only when
            // it doesn't.
            if (BorrowedTime.TryBorrow(player, ___data))
            {
                return false;
            }
            return !DenialOfDeath.TryRage(player, ___data);
        }
    }

    /// <summary>No damage while raging.</summary>
    [HarmonyPatch(typeof(HealthHandler), "DoDamage")]
    internal static class DenialDamagePatch
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(CharacterData ___data)
        {
            return ___data == null || !DenialOfDeath.IsRaging(___data.player);
        }
    }

    /// <summary>No shooting while raging.</summary>
    [HarmonyPatch(typeof(Gun), nameof(Gun.Attack))]
    internal static class DenialNoShootPatch
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Gun __instance, ref bool __result)
        {
            // Setting __result to false reports that no attack happened, which also makes
            // DoubleTapPatch's postfix return without rolling extra shots.
            if (DenialOfDeath.IsRaging(__instance.player))
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    /// <summary>No blocking while raging.</summary>
    [HarmonyPatch(typeof(Block), nameof(Block.TryBlock))]
    internal static class DenialNoBlockPatch
    {
        /// <summary>
        /// Returning false skips TryBlock, so block input does nothing while the player rages.
        /// </summary>
        private static bool Prefix(CharacterData ___data)
        {
            return ___data == null || !DenialOfDeath.IsRaging(___data.player);
        }
    }

    /// <summary>Clears rage state on revive.</summary>
    [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.Revive))]
    internal static class DenialRevivePatch
    {
        /// <summary>
        /// Runs after Revive and clears the per-player state of both this card and BorrowedTime.
        /// </summary>
        private static void Postfix(CharacterData ___data)
        {
            if (___data != null && ___data.player != null)
            {
                DenialOfDeath.OnRevive(___data.player);
                BorrowedTime.OnRevive(___data.player);
            }
        }
    }
}
