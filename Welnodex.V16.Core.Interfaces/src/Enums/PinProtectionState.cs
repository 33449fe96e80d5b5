namespace Welnodex.V16.Core.Interfaces.Enums
{
  /// <summary>
  /// Represents pin protection states
  /// </summary>
  public enum PinProtectionState
  {
    /// <summary>
    /// Unlocked means a pin is set and has been entered; Locked means a pin is set but not yet
    /// entered.
    /// </summary>
    NotProtected = 0,
    Unlocked,
    Locked
  }
}
