namespace Welnodex.V16.Core.Interfaces.Common
{
  /// <summary>
  /// Timer compatibility
  /// </summary>
  public enum TimerCompatibility
  {
    /// <summary>
    /// Compatible
    /// </summary>
    COMPATIBLE,

    /// <summary>
    /// Incompatible
    /// </summary>
    INCOMPATIBLE,

    /// <summary>
    /// Warning
    /// </summary>
    WARNING,
  }
}
