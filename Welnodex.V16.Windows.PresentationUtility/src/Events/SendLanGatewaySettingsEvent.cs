using Prism.Events;

namespace Welnodex.V16.Windows.PresentationUtility.Events
{
    /// <summary>
    /// Carries a request to send the selected LAN gateway's settings to the device.
    /// </summary>
    public class SendLanGatewaySettingsEvent : PubSubEvent<object>
    {
    }
}
