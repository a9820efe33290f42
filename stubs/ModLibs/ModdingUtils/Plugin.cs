// Stand-in for ModdingUtils: its plug-in (the "pykess.rounds.plugins.moddingutils" dependency).
using BepInEx;

namespace ModdingUtils
{
    [BepInPlugin("pykess.rounds.plugins.moddingutils", "Modding Utilities", "1.0.0")]
    [BepInDependency("com.willis.rounds.unbound")]
    public class ModdingUtilsPlugin : BaseUnityPlugin
    {
    }
}
