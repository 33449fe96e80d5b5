namespace Welnodex.V16.Core.Interfaces.Common
{
  /// <summary>
  /// Type of time
  /// </summary>
  public enum TimeType
  {
    /// <summary>
    /// Time of day
    /// </summary>
    Time,

    /// <summary>
    /// Sunrise
    /// </summary>
    Sunrise,

    /// <summary>
    /// Sunset
    /// </summary>
    Sunset
  }
}
