using System.Reflection;
using HarmonyLib;

namespace LanroRex;

/// <summary>Shows MapSyncFix's wait screen while the synced state is pending. No-op
/// when MapSyncFix's WaitScreen is absent: the wait stays invisible.</summary>
internal static class NetWait
{
    /// <summary>
    /// The methods are resolved once, by name. They are null when the type or overload is absent,
    /// which makes Show and Hide no-ops.
    /// </summary>
    private static readonly MethodInfo ShowMethod
        = AccessTools.Method("MapSyncFix.WaitScreen:Show", new[] { typeof(object), typeof(string) });

    private static readonly MethodInfo HideMethod
        = AccessTools.Method("MapSyncFix.WaitScreen:Hide", new[] { typeof(object) });

    /// <summary>
    /// The text is translated when this is called. Toggling the language afterwards does not change
    /// a screen already shown.
    /// </summary>
    internal static void ForHost(object key) => Show(key, Loc.T("Waiting for the host..."));

    internal static void Show(object key, string text)
    {
        // Errors from the wait screen are swallowed, so they never stop the caller.
        try { ShowMethod?.Invoke(null, new object[] { key, text }); } catch { }
    }

    internal static void Hide(object key)
    {
        try { HideMethod?.Invoke(null, new object[] { key }); } catch { }
    }
}
