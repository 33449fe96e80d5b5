namespace Welnodex.V16.Core.Interfaces.Common
{
  /// <summary>
  /// Defines logging levels
  /// </summary>
  public enum Level
  {
    /// <summary>
    ///     Developmental log message level. Not for End-Users (for development only)
    /// </summary>
    Dev = 0,

    /// <summary>
    ///     Normal log message level.
    /// </summary>
    Info,

    /// <summary>
    ///     Warning log message level
    /// </summary>
    Warning,

    /// <summary>
    ///     Error log message level
    /// </summary>
    Error,

    /// <summary>
    ///     Fatal log message level.
    /// </summary>
    Fatal
  }
}
