using Prism.Events;

namespace Welnodex.V16.Windows.PresentationUtility.Events
{
    /// <summary>
    /// Carries a request to send the selected timer's program; the payload is not used.
    /// </summary>
    public class SendProgramEvent : PubSubEvent<object>
    {
    }
}
