namespace LanroRex.Art
{
    /// <summary>
    /// Art piece names that code outside the art reads with nameof (Effects/ShieldMono.cs).
    /// </summary>
    internal static class CardArtData
    {
        internal const string shieldorb = "shieldorb", twinkle = "twinkle", shard = "shard";
    }
}
