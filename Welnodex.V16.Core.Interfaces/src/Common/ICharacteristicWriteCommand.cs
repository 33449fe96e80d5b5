namespace Welnodex.V16.Core.Interfaces.Common
{
  using System;

  /// <summary>
  /// Represents one write to a Bluetooth GATT characteristic
  /// </summary>
  public interface ICharacteristicWriteCommand
  {
    /// <summary>
    /// Bluetooth address of the device
    /// </summary>
    string BluetoothAddress { get; set; }

    /// <summary>
    /// UUID of the GATT service
    /// </summary>
    Guid ServiceUUID { get; set; }

    /// <summary>
    /// UUID of the characteristic
    /// </summary>
    Guid CharacteristicUUID { get; set; }

    /// <summary>
    /// Bytes to write
    /// </summary>
    byte[] Data { get; set; }

    /// <summary>
    /// Id of the device, where it is named by id instead of address
    /// </summary>
    Guid Id { get; set; }
  }
}
