namespace Welnodex.V16.Core.Interfaces.Devices
{
  /// <summary>
  /// Represents an extension
  /// </summary>
  public interface IExtension : ITalentoDevice
  {
    /// <summary>
    /// Device Id, equals GATT Bluetooth Characteristics 2A27: Hardware Version
    /// </summary>
    string DeviceID { get; set; }

    /// <summary>
    /// Represents the native MAC address, this property is set on iOS to determine DST data
    /// </summary>
    string NativeMac { get; set; }
  }
}
