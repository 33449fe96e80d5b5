using Prism.Events;

namespace Welnodex.V16.Windows.PresentationUtility.Events
{
    /// <summary>
    /// Carries the PIN and the child window of the PIN view, or the single value "false" when the
    /// entry was cancelled.
    /// </summary>
    public class PinEnteredEvent : PubSubEvent<object[]>
    {
    }
}
