// Stand-in for CardThemeLib: its plug-in (the "root.cardtheme.lib" dependency).
using BepInEx;

namespace CardThemeLib
{
    [BepInPlugin("root.cardtheme.lib", "Card Theme Lib", "1.0.0")]
    public class CardThemeLibPlugin : BaseUnityPlugin
    {
    }
}
