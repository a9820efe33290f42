// Stand-in for Sonigon (the game's sound library): the plug-in only imports the namespace.
namespace Sonigon
{
    /// <summary>Placeholder so that the namespace exists.</summary>
    public static class SonigonNamespace { }
}
