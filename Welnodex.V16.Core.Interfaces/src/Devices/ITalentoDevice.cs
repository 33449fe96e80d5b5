namespace Welnodex.V16.Core.Interfaces.Devices
{
  using Welnodex.V16.Core.Interfaces.Common;

  /// <summary>
  /// Represents a Talento device such as timers and channel extensions
  /// </summary>
  public interface ITalentoDevice
  {
    /// <summary>
    /// Plain Bluetooth adress of a timer or channel extension
    /// </summary>
    string BluetoothAddress { get; set; }

    /// <summary>
    /// Represents the native MAC address, this property is set on iOS to determine DST data
    /// </summary>
    string NativeMac { get; set; }

    /// <summary>
    /// The name advertised with Bluetooth
    /// </summary>
    string BluetoothName { get; set; }

    /// <summary>
    /// Device info
    /// </summary>
    DeviceInfo DeviceInfo { get; set; }
  }
}
