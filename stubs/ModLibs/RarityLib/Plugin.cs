// Stand-in for RarityLib and RarityBundle: their plug-ins ("root.rarity.lib", "com.CrazyCoders.Rounds.RarityBundle").
using BepInEx;

namespace RarityLib
{
    [BepInPlugin("root.rarity.lib", "Rarity Lib", "1.0.0")]
    public class RarityLibPlugin : BaseUnityPlugin
    {
    }

    /// <summary>RarityBundle: its rarities (Epic, Legendary) are the ones RarityUtils knows beyond the game's.</summary>
    [BepInPlugin("com.CrazyCoders.Rounds.RarityBundle", "Rarity Bundle", "1.0.0")]
    [BepInDependency("root.rarity.lib")]
    public class RarityBundlePlugin : BaseUnityPlugin
    {
    }
}
