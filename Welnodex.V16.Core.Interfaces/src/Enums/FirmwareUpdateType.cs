namespace Welnodex.V16.Core.Interfaces.Enums
{
  /// <summary>
  /// represents the type of firmware to be updated
  /// </summary>
  public enum FirmwareUpdateType
  {
    /// <summary>
    /// Type of device a firmware file is meant for.
    /// </summary>
    Timer = 0,
    B10 = 1,
    Extension = 2,
    Unknown = 3
  }
}
