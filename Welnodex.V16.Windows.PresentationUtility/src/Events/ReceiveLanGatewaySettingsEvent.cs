using Prism.Events;

namespace Welnodex.V16.Windows.PresentationUtility.Events
{
    /// <summary>
    /// Carries a request to read the selected LAN gateway's settings from the device.
    /// </summary>
    public class ReceiveLanGatewaySettingsEvent : PubSubEvent<object>
    {
    }
}
