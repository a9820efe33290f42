using System.Linq;

namespace LanroRex.Cards
{
    internal static partial class SilencePatches
    {
        /// <summary>
        /// The handlers unchanged, unless the block's player holds Curse of Silence: then only those Kept
        /// allows, or null when none are left.
        /// </summary>
        private static T Filter<T>(T handlers, Block b) where T : System.Delegate
        {
            if (handlers == null || !CurseOfSilence.Silenced(b.GetComponent<Player>()))
            {
                return handlers;
            }
            return (T) System.Delegate.Combine(handlers.GetInvocationList().Where(Kept).ToArray());
        }
    }
}
