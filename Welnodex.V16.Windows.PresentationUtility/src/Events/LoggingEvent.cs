using Prism.Events;

namespace Welnodex.V16.Windows.PresentationUtility.Events
{
    /// <summary>
    /// Carries each line written to the log.
    /// </summary>
    public class LoggingEvent : PubSubEvent<string>
    {
    }
}
