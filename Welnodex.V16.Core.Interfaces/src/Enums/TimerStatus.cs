namespace Welnodex.V16.Core.Interfaces.Enums
{
  /// <summary>
  /// Represents timer status
  /// </summary>
  public enum TimerStatus
  {
    /// <summary>
    /// Online, offline, template and LAN-represented state of a timer.
    /// </summary>
    Online = 0,
    Offline = 1,
    Template = 2,
    Lan = 3
  }
}
