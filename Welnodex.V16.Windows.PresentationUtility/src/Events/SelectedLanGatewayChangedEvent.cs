using System;
using Prism.Events;

namespace Welnodex.V16.Windows.PresentationUtility.Events
{
    /// <summary>
    /// Carries the id of the newly selected LAN gateway.
    /// </summary>
    public class SelectedLanGatewayChangedEvent : PubSubEvent<Guid>
    {
    }
}
