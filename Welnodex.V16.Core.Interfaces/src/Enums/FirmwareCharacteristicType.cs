namespace Welnodex.V16.Core.Interfaces.Enums
{
  /// <summary>
  /// Characteristics by Bluetooth GATT Services for client / server protocol
  /// </summary>
  public enum FirmwareCharacteristicType
  {
    /// <summary>
    /// Decimal values match the hexadecimal 16-bit GATT UUID digits, for example 0x1530 is stored
    /// as 1530.
    /// </summary>
    DeviceFirmwareUpdateService = 1530, //1530  DFU Service
    DFUControlPoint = 1531,     //1531  DFU Service LES Control Point
    DFUPacket = 1532,     //1532  DFU Service LES Packet
    DFUVersion = 1534,     //1534  DFU Version

    /// <summary>
    /// Written in hexadecimal, unlike the entries above; 0x600 is 1536 in decimal.
    /// </summary>
    TimerType = 0x600,    //1536
    None = 0,     //0
  }
}
