namespace Welnodex.V16.Core.Interfaces.Common
{
  /// <summary>
  /// Parameters a time command can have, depending on its type
  /// </summary>
  public enum CommandParameter
  {
    /// <summary>
    /// Time of day
    /// </summary>
    Time,

    /// <summary>
    /// Offset (astro or random)
    /// </summary>
    Offset,

    /// <summary>
    /// Length of the switching pulse
    /// </summary>
    Duration,

    /// <summary>
    /// Pause between pulses
    /// </summary>
    Pause,

    /// <summary>
    /// Channels
    /// </summary>
    Channels,

    /// <summary>
    /// Week days
    /// </summary>
    Weekdays,
  }
}
