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
    Unknown = 4,
    /// <summary>
    /// What a timer reports driving the channel when its state is read: the time program, the
    /// load (manual) or the astro program.
    /// </summary>
    Time = 5,
    Load = 6,
    Astro = 7
  }
}
