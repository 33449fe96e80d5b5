namespace Welnodex.V16.Core.Interfaces.Common
{
  using Welnodex.V16.Core.Interfaces.Enums;

  /// <summary>
  /// State of a channel as read from a device
  /// </summary>
  public class ChannelState
  {
    /// <summary>
    /// Switching mode of the channel
    /// </summary>
    public ChannelStateType Type { get; set; }

    /// <summary>
    /// True, if the relay is switched on
    /// </summary>
    public bool Relais { get; set; }
  }
}
