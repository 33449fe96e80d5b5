namespace Welnodex.V16.Windows.PresentationUtility.Data.Service
{
    /// <summary>
    /// Keeps this namespace, which the timer control view model imports, in the assembly. The data
    /// service itself is IDataService of Core.Interfaces.
    /// </summary>
    internal static class NamespaceDoc
    {
    }
}
