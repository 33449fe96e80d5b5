using Prism.Events;

namespace Welnodex.V16.Windows.PresentationUtility.Events
{
    /// <summary>
    /// Carries a short text once the modules finished loading; the shell then closes the splash.
    /// </summary>
    public class LoadingCompleteEvent : PubSubEvent<string>
    {
    }
}
