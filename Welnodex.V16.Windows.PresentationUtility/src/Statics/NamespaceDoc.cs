namespace Welnodex.V16.Windows.PresentationUtility.Statics
{
    /// <summary>
    /// Keeps this namespace, which the LAN gateway status bar imports, in the assembly. It holds
    /// no shared values yet.
    /// </summary>
    internal static class NamespaceDoc
    {
    }
}
