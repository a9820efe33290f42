namespace LanroRex.Effects;

/// <summary>
/// Skips the camera follow while its own player is missing, or while it follows the other
/// player and there is none.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(FollowPlayer), "LateUpdate")]
internal static class FollowPlayerFix
{
    private static readonly HarmonyLib.AccessTools.FieldRef<FollowPlayer, Player> OwnPlayer =
        HarmonyLib.AccessTools.FieldRefAccess<FollowPlayer, Player>("ownPlayer");

    private static bool Prefix(FollowPlayer __instance)
    {
        Player own = OwnPlayer(__instance);
        if (own == null)
        {
            // False skips the game's LateUpdate for this frame; the check repeats every frame
            // until the own player exists.
            return false;
        }
        if (__instance.target == FollowPlayer.Target.OtherPlayer)
        {
            // Follows the other player only once one exists.
            return PlayerManager.instance != null && PlayerManager.instance.GetOtherPlayer(own) != null;
        }
        return true;
    }
}
