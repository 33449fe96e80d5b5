using Prism.Events;

namespace Welnodex.V16.Windows.PresentationUtility.Events
{
    /// <summary>
    /// Carries whether the LAN gateway list scans the network for gateways.
    /// </summary>
    public class ToggleLanAutoScanEvent : PubSubEvent<bool>
    {
    }
}
