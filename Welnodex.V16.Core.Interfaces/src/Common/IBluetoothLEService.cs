namespace Welnodex.V16.Core.Interfaces.Common
{
  using Welnodex.V16.Core.Interfaces.Enums;
  using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
  using System;
  using System.Collections.Generic;
  using System.Threading.Tasks;

  /// <summary>
  /// Represents the Bluetooth LE stack of the platform: scanning, connecting and reading and
  /// writing GATT characteristics
  /// </summary>
  public interface IBluetoothLEService
  {
    /// <summary>
    /// A device was found by the scan
    /// </summary>
    event EventHandler<DeviceDiscoveredEventArgs> DeviceDiscovered;

    /// <summary>
    /// A device was connected
    /// </summary>
    event EventHandler<DeviceConnectedEventArgs> DeviceConnected;

    /// <summary>
    /// Connecting to a device failed
    /// </summary>
    event EventHandler<DeviceConnectionEventArgs> DeviceConnectionFailed;

    /// <summary>
    /// The scan ended by timeout
    /// </summary>
    event EventHandler<EventArgs> ScanTimeoutElapsed;

    /// <summary>
    /// A device was disconnected
    /// </summary>
    event EventHandler<DeviceDisconnectedEventArgs> DeviceDisconnected;

    /// <summary>
    /// All devices were disconnected
    /// </summary>
    event EventHandler<EventArgs> AllDeviceDisconnected;

    /// <summary>
    /// A device went out of reach
    /// </summary>
    event EventHandler<DeviceDisconnectedEventArgs> DeviceOffline;

    /// <summary>
    /// Progress of a queue of writes
    /// </summary>
    event EventHandler<ProgressEventArgs> WriteProgress;

    /// <summary>
    /// A notified characteristic changed its value
    /// </summary>
    event EventHandler<GattValueUpdatedEventArgs> CharacteristicValueChanged;

    /// <summary>
    /// True, if Bluetooth is switched on
    /// </summary>
    Task<bool> IsBluetoothEnabled();

    /// <summary>
    /// Refreshes the list of known devices
    /// </summary>
    void Refresh();

    /// <summary>
    /// Forgets a device
    /// </summary>
    void RemoveDevice(string bluetoothAddress);

    /// <summary>
    /// True, if the platform supports Bluetooth LE connections
    /// </summary>
    bool CheckConnectionSupport();

    /// <summary>
    /// Starts scanning for devices offering the given services
    /// </summary>
    void StartBluetoothScan(List<Guid> devicesToScan);

    /// <summary>
    /// Stops scanning
    /// </summary>
    void StopBluetoothScan();

    /// <summary>
    /// True, if the device is connected
    /// </summary>
    bool IsConnectedTo(string bluetoothAddress);

    /// <summary>
    /// Connects to a device; the result comes as DeviceConnected or DeviceConnectionFailed
    /// </summary>
    void ConnectToDevice(string bluetoothAddress);

    /// <summary>
    /// Disconnects a device
    /// </summary>
    void DisconnectDevice(string bluetoothAddress);

    /// <summary>
    /// Disconnects all devices
    /// </summary>
    void DisconnectAll();

    /// <summary>
    /// Forgets all devices running their bootloader
    /// </summary>
    void RemoveBootloaderDevices();

    /// <summary>
    /// Subscribes to value changes of a characteristic
    /// </summary>
    Task<bool> EnableValueChanged(string bluetoothAddress, Guid serviceUUID, Guid characteristicUUID);

    /// <summary>
    /// Unsubscribes from value changes of a characteristic
    /// </summary>
    void DisableValueChanged(string bluetoothAddress, Guid serviceUUID, Guid characteristicUUID);

    /// <summary>
    /// Writes one characteristic
    /// </summary>
    Task<bool> WriteCharacteristic(ICharacteristicWriteCommand writeCommand);

    /// <summary>
    /// Writes a queue of characteristics, reporting WriteProgress
    /// </summary>
    Task<bool> WriteCharacteristicQueue(Queue<ICharacteristicWriteCommand> queue, int overheadCount);

    /// <summary>
    /// Reads a characteristic of the config service
    /// </summary>
    Task<byte[]> ReadSettingsCharacteristic(IConnectionProtocol protocol, string bluetoothAddress, CharacteristicType type);

    /// <summary>
    /// Reads a characteristic of the memory service
    /// </summary>
    Task<byte[]> ReadMemoryCharacteristic(IConnectionProtocol protocol, string bluetoothAddress, CharacteristicType type);

    /// <summary>
    /// Reads a characteristic of the config service
    /// </summary>
    Task<byte[]> ReadSettingsCharacteristic(string bluetoothAddress, IConnectionProtocol protocol, CharacteristicType type);

    /// <summary>
    /// Reads the bootloader version
    /// </summary>
    Task<byte[]> ReadBootloaderVersionCharacteristic(string bluetoothAddress);

    /// <summary>
    /// Reads the timer type from the bootloader
    /// </summary>
    Task<byte[]> ReadBootloaderTimerTypeCharacteristic(string bluetoothAddress);

    /// <summary>
    /// Waits until the device offers the firmware update service; returns its address then
    /// </summary>
    Task<string> WaitForUpdateService(string bluetoothAddress);
  }
}
