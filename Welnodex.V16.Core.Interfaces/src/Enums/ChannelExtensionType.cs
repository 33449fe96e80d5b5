namespace Welnodex.V16.Core.Interfaces.Enums
{
  /// <summary>
  /// Represents the channel extension firmware
  /// </summary>
  public enum ChannelExtensionType
  {
    /// <summary>
    /// Values are fixed integers; Unknown is used for any other channel extension firmware.
    /// </summary>
    CE2 = 0,
    Unknown = 1
  }
}
