namespace Welnodex.V16.Core.Interfaces.Common
{
  using Welnodex.V16.Core.Interfaces.Devices;

  /// <summary>
  /// Represents a device (timer or channel extension) whose firmware is to be updated
  /// </summary>
  public interface IFirmwareDevice
  {
    /// <summary>
    /// The device
    /// </summary>
    ITalentoDevice TalentoDevice { get; set; }

    /// <summary>
    /// True, if the device is a channel extension
    /// </summary>
    bool IsChannelExtension { get; }

    /// <summary>
    /// True, once the firmware of the device was updated
    /// </summary>
    bool FirmwareUpdateCompleted { get; set; }
  }
}
