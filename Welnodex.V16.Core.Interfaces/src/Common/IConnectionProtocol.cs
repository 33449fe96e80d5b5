namespace Welnodex.V16.Core.Interfaces.Common
{
  using Welnodex.V16.Core.Interfaces.Enums;
  using Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols;
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// Represents the Bluetooth protocol table of a device: its GATT services and characteristics
  /// </summary>
  public interface IConnectionProtocol
  {
    /// <summary>
    /// UUID of the config (settings) service
    /// </summary>
    Guid ConfigService { get; }

    /// <summary>
    /// UUID of the memory (program) service
    /// </summary>
    Guid MemoryService { get; }

    /// <summary>
    /// UUID of the unregistered vendor characteristic
    /// </summary>
    Guid VendorUnregisterd { get; }

    /// <summary>
    /// UUID of the registered vendor characteristic
    /// </summary>
    Guid VendorRegistered { get; }

    /// <summary>
    /// Characteristics of the device
    /// </summary>
    List<Characteristic> Characteristics { get; }

    /// <summary>
    /// Gets a characteristic by type; throws if the device has none of this type
    /// </summary>
    Characteristic GetCharacteristic(CharacteristicType type);

    /// <summary>
    /// Gets a firmware update characteristic by type; null if the device has none
    /// </summary>
    Characteristic GetCharacteristic(FirmwareCharacteristicType type);
  }
}
