namespace Welnodex.V16.Core.Interfaces.Enums
{
  /// <summary>
  /// Talento timer types
  /// </summary>
  public enum TimerType
  {
    /// <summary>
    /// Unknown marks any type code not listed here.
    /// </summary>
    B10 = 0,
    B15 = 1,
    B25 = 2,
    C15 = 3,
    C25 = 4,
    S25 = 5,
    Unknown = 6,
  }
}
