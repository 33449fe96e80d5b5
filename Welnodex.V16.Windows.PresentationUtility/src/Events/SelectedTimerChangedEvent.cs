using System;
using Prism.Events;

namespace Welnodex.V16.Windows.PresentationUtility.Events
{
    /// <summary>
    /// Carries the id of the newly selected timer.
    /// </summary>
    public class SelectedTimerChangedEvent : PubSubEvent<Guid>
    {
    }
}
