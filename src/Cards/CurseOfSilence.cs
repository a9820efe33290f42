/*
 * Curse aimed at the player with the most on-block effects. Score counts the distinct handlers
 * attached to six Block events, plus the block's spawn objects. SilencePatches rewrites three
 * Block methods so that each read of one of those six fields becomes a call to a same-named static
 * helper, which returns the field run through Filter. SilenceSpawnPatch skips Block.Spawn entirely
 * for any player who holds the curse.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LanroRex.Art;
using Photon.Pun;
using UnityEngine;

namespace LanroRex.Cards
{
    public class CurseOfSilence : Curse
    {
        public static CardInfo Card;

        protected override string GetTitle() => "Curse of Silence";

        protected override string GetDescription() => "Whoever has the most on-block effects (Teleport, Flashbang...): blocking still stops bullets, but those effects don't trigger.";

        protected override GameObject GetCardArt() => CardArt.Template<CurseOfSilenceArt>("Curse of Silence art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;

        public override string Code => "Si";

        public override bool FizzlesWithoutStat => true;

        protected override IEnumerable<CardInfoStat> CurseStats()
        {
            yield return Stat("on-block effects", "No");
        }

        public override float Score(Player player)
        {
            var block = player.data.block;
            // Handlers are deduplicated by target, so one component that subscribes to several
            // events counts once. A static handler has no target, so it is counted by its method.
            var seen = new HashSet<object>();
            foreach (var d in new System.Delegate[] { block.BlockAction, block.BlockActionEarly, block.SuperFirstBlockAction,
                                      block.FirstBlockActionThatDelaysOthers, block.BlockProjectileAction, block.BlockRechargeAction })
            {
                if (d == null)
                {
                    continue;
                }
                foreach (var h in d.GetInvocationList())
                {
                    // Handlers that Kept accepts are not counted as on-block effects.
                    if (!SilencePatches.Kept(h))
                    {
                        seen.Add(h.Target ?? h.Method);
                    }
                }
            }
            // A null spawn list counts as zero. For example, two distinct handlers plus one spawn
            // object give a score of 3.
            return seen.Count + (block.objectsToSpawn?.Count ?? 0);
        }

        /// <summary>Whether the player holds the curse.</summary>
        internal static bool Silenced(Player player) =>
            Card != null && player != null && player.data != null && player.data.currentCards.Any(c => c != null && c.name == Card.name);
    }

    /// <summary>Every read of a block event goes through a helper that filters it while the curse is held.</summary>
    [HarmonyPatch]
    internal static partial class SilencePatches
    {
        /// <summary>
        /// Handlers whose target is the movement sync component or BandagesMono are treated as not
        /// being on-block effects.
        /// </summary>
        internal static bool Kept(System.Delegate d) => d.Target is Photon.Pun.SyncPlayerMovement || d.Target is BandagesMono;

        // A shared no-op, handed out when the recharge event is filtered away.
        private static readonly System.Action NoRecharge = () => { };

        /// <summary>
        /// Each helper must be a static method named exactly after its field and take a single
        /// Block, because Transpiler looks it up that way. The call takes the Block reference that
        /// ldfld would have taken and leaves a delegate in its place.
        /// </summary>
        public static System.Action<BlockTrigger.BlockTriggerType> BlockAction(Block b) => Filter<System.Action<BlockTrigger.BlockTriggerType>>(b.BlockAction, b);
        public static System.Action<BlockTrigger.BlockTriggerType> BlockActionEarly(Block b) => Filter<System.Action<BlockTrigger.BlockTriggerType>>(b.BlockActionEarly, b);
        public static System.Action<BlockTrigger.BlockTriggerType> SuperFirstBlockAction(Block b) => Filter<System.Action<BlockTrigger.BlockTriggerType>>(b.SuperFirstBlockAction, b);
        public static System.Action<BlockTrigger.BlockTriggerType> FirstBlockActionThatDelaysOthers(Block b) => Filter<System.Action<BlockTrigger.BlockTriggerType>>(b.FirstBlockActionThatDelaysOthers, b);
        public static System.Action<GameObject, Vector3, Vector3> BlockProjectileAction(Block b) => Filter<System.Action<GameObject, Vector3, Vector3>>(b.BlockProjectileAction, b);
        /// <summary>
        /// When Filter returns null but the field itself is set, the shared no-op is returned
        /// instead. The result is therefore non-null whenever the original field was.
        /// </summary>
        public static System.Action BlockRechargeAction(Block b) => Filter<System.Action>(b.BlockRechargeAction, b) ?? (b.BlockRechargeAction == null ? null : NoRecharge);

        /// <summary>
        /// These names also select the helper methods, so adding an event here needs a helper with
        /// the same name.
        /// </summary>
        private static readonly HashSet<string> Events = new HashSet<string>
        {
            nameof(Block.BlockAction), nameof(Block.BlockActionEarly), nameof(Block.SuperFirstBlockAction),
            nameof(Block.FirstBlockActionThatDelaysOthers), nameof(Block.BlockProjectileAction), nameof(Block.BlockRechargeAction)
        };

        /// <summary>
        /// IDoBlock is a coroutine, so its field reads live in the generated MoveNext, which is the
        /// method patched here.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(Block), "IDoBlock"));
            yield return AccessTools.Method(typeof(Block), "blocked");
            yield return AccessTools.Method(typeof(Block), "Update");
        }

        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            foreach (var i in instructions)
            {
                // Only ldfld reads of these six Block fields are rewritten. Every other
                // instruction passes through unchanged.
                if (i.opcode == System.Reflection.Emit.OpCodes.Ldfld && i.operand is System.Reflection.FieldInfo f
                    && f.DeclaringType == typeof(Block) && Events.Contains(f.Name))
                {
                    // Replacing ldfld with a call keeps the stack balanced: both take a Block and
                    // push the delegate.
                    i.opcode = System.Reflection.Emit.OpCodes.Call;
                    i.operand = AccessTools.Method(typeof(SilencePatches), f.Name, new System.Type[] { typeof(Block) });
                }
                yield return i;
            }
        }
    }

    /// <summary>No block spawns either while the curse is held.</summary>
    [HarmonyPatch(typeof(Block), "Spawn")]
    internal static class SilenceSpawnPatch
    {
        /// <summary>
        /// Returning false skips the original Spawn. If there is no Player component, Silenced is
        /// false and Spawn runs as normal.
        /// </summary>
        private static bool Prefix(Block __instance) => !CurseOfSilence.Silenced(__instance.GetComponent<Player>());
    }
}
