namespace Welnodex.V16.Core.Interfaces.Common
{
  using Welnodex.V16.Core.Interfaces.Enums;

  /// <summary>
  /// Represents a channel (relay output) of a timer or of a channel extension
  /// </summary>
  public interface IChannel
  {
    /// <summary>
    /// Channel id within its device, starting at 0
    /// </summary>
    int Id { get; }

    /// <summary>
    /// Channel number within its device as sent to the device (same as Id)
    /// </summary>
    int ChannelNr { get; }

    /// <summary>
    /// Index of the first channel of the device this channel belongs to (0 for the timer itself)
    /// </summary>
    int Offset { get; }

    /// <summary>
    /// Channel id counted over the timer and all its extensions (Id + Offset)
    /// </summary>
    int ChannelIdWithOffset { get; }

    /// <summary>
    /// Channel number counted over the timer and all its extensions (ChannelNr + Offset)
    /// </summary>
    int ChannelNrWithOffset { get; }

    /// <summary>
    /// Name of the channel
    /// </summary>
    string Name { get; set; }

    /// <summary>
    /// Name a channel gets when no name is set
    /// </summary>
    string DefaultName { get; }

    /// <summary>
    /// Desired value of the service hour counter
    /// </summary>
    uint ServiceHourCounter { get; set; }

    /// <summary>
    /// Actual value of the service hour counter
    /// </summary>
    uint ServiceHourCounterActual { get; set; }

    /// <summary>
    /// True, if the actual service hour counter shall be reset on the next transmission
    /// </summary>
    bool ResetServiceHourCountActual { get; set; }

    /// <summary>
    /// Switching mode of the channel as last read from the device
    /// </summary>
    ChannelStateType State { get; set; }

    /// <summary>
    /// True, if the relay is switched on
    /// </summary>
    bool RelaisStatus { get; set; }

    /// <summary>
    /// True, if the channel state could be read from the device
    /// </summary>
    bool IsAvailable { get; set; }

    /// <summary>
    /// Local time text of the last channel state read
    /// </summary>
    string LastStateUpdate { get; set; }

    /// <summary>
    /// Clones the channel
    /// </summary>
    IChannel Clone();
  }
}
