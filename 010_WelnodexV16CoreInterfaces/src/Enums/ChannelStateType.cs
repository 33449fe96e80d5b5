namespace Welnodex.V16.Core.Interfaces.Enums
{
  /// <summary>
  /// Channel states
  /// </summary>
  public enum ChannelStateType
  {
    /// <summary>
    /// Numeric values are exchanged with devices, so they must not be renumbered.
    /// </summary>
    AUTO = 0,
    OVR = 1,
    FixON = 2,
    FixOFF = 3,
    Unknown = 4
  }
}
