namespace Welnodex.V16.Core.Interfaces.Common
{
  /// <summary>
  /// Image types of a firmware update package. The values are the bits of the package's
  /// firmware type mask; SoftDevice and BootLoader together give Softdevice_Bootloader.
  /// </summary>
  public enum FirmwareTypeEnum
  {
    /// <summary>
    /// Soft device image
    /// </summary>
    SoftDevice = 1,

    /// <summary>
    /// Bootloader image
    /// </summary>
    BootLoader = 2,

    /// <summary>
    /// Soft device and bootloader as one image
    /// </summary>
    Softdevice_Bootloader = 3,

    /// <summary>
    /// Application image
    /// </summary>
    Application = 4,

    /// <summary>
    /// EEPROM image
    /// </summary>
    EEPROMImage = 8,
  }
}
