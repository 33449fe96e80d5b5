namespace Welnodex.V16.Core.Interfaces.Common
{
  using Welnodex.V16.Core.Interfaces.Devices;
  using Welnodex.V16.Core.Interfaces.Enums;
  using Welnodex.V16.Core.Interfaces.Utils.Connection;
  using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
  using System;
  using System.Collections.Generic;
  using System.Threading.Tasks;

  /// <summary>
  /// Wrapper service of Plugin for Talento timer
  /// This will provide any device independent functionality e.g. talking to nrf51
  /// </summary>
  public interface ITimerConnection
  {
    /// <summary>
    /// When a timer is being discovered
    /// Will create new devies and add it to the list of founds but only them
    /// </summary>
    event EventHandler<DeviceDiscoveredEventArgs> TimerDiscovered;

    /// <summary>
    /// When a timer requires a pin. This will issue an UI event to get an user input
    /// </summary>
    event EventHandler<DeviceConnectionEventArgs> PinRequired;

    /// <summary>
    /// When a pin has failed
    /// </summary>
    event EventHandler<DeviceConnectionEventArgs> PinFailed;

    /// <summary>
    /// When a pin has been succesful then this handler will continue entering communications with timer
    /// </summary>
    event EventHandler<DeviceConnectionEventArgs> PinSuccessful;

    /// <summary>
    /// When a connection attempt with a timer has successful
    /// </summary>
    event EventHandler<DeviceConnectionEventArgs> TimerConnected;

    /// <summary>
    /// When a timer connnection fails. This will trigger an UI notification to the user
    /// </summary>
    event EventHandler<DeviceConnectionEventArgs> TimerConnectionFailed;

    /// <summary>
    /// When a timer has been disconnected
    /// </summary>
    event EventHandler<DeviceDisconnectedEventArgs> TimerDisconnected;

    /// <summary>
    /// When an channel extension has been discovered
    /// </summary>
    event EventHandler<DeviceDiscoveredEventArgs> ExtensionDiscovered;

    /// <summary>
    /// When an channel extension has been connected
    /// </summary>
    event EventHandler<DeviceConnectionEventArgs> ExtensionConnected;

    /// <summary>
    /// When an channel extension connection has failed
    /// </summary>
    event EventHandler<DeviceConnectionEventArgs> ExtensionConnectionFailed;

    /// <summary>
    /// When something goes wrong this notifies the caller or UI for example
    /// </summary>
    event EventHandler<DeviceDisconnectedEventArgs> ExtensionDisconnected;

    /// <summary>
    /// When a communciation with a channel has ended, this won't exit the UI though (e.g. while still updating something.)
    /// </summary>
    event EventHandler<EventArgs> AllDisconnected;

    /// <summary>
    /// This is for channel extensions when they aren't offline anymore
    /// </summary>
    event EventHandler<DeviceDisconnectedEventArgs> TimerOffline;

    /// <summary>
    /// When a timeout occurs
    /// </summary>
    event EventHandler<EventArgs> ScanTimeoutElapsed;

    /// <summary>
    /// Event handler when timer program has been received
    /// </summary>
    event EventHandler<TimerProgramReceivedEventArgs> TimerProgramReceived;

    /// <summary>
    /// Event handler when timer settings have been received
    /// </summary>
    event EventHandler<TimerSettingsReceivedEventArgs> TimerSettingsReceived;

    /// <summary>
    /// Event handler when data is written from app. This is used to show an UI progress bar
    /// </summary>
    event EventHandler<ProgressEventArgs> WriteProgress;

    /// <summary>
    /// Event handler when data is being read to app
    /// </summary>
    event EventHandler<ProgressEventArgs> ReadProgress;

    /// <summary>
    /// Event handler for firmware update progress
    /// </summary>
    event EventHandler<FirmwareUpdateProgressEventArgs> FirmwareUpdateProgress;

    /// <summary>
    /// Event handler when firmware update is complete
    /// </summary>
    event EventHandler<FirmwareUpdateCompleteEventArgs> FirmwareUpdateComplete;

    /// <summary>
    /// When firmware update has failed
    /// </summary>
    event EventHandler<EventArgs> FirmwareUpdateFailed;

    /// <summary>
    /// Initializes service. This is required to gain access of platform-specific Bluetooth libraries
    /// </summary>
    /// <param name="service"></param>
    void Initialize<T>(T service);

    /// <summary>
    /// Initializes cancletoken
    /// </summary>
    void InitCancellation();

    /// <summary>
    /// Cancels all operations
    /// </summary>
    void Cancel();

    /// <summary>
    /// Checks if connection is enabled
    /// on some platforms, another state can be requested
    /// </summary>
    /// <returns></returns>
    Task<bool> IsConnectionEnabled();

    /// <summary>
    /// Ensures a  otherwise aborted communication
    /// </summary>
    bool IsConnectionCancelled { get; }

    /// <summary>
    /// True, if connection with a specific device exists
    /// </summary>
    /// <param name="bluetoothAddress"></param>
    /// <returns></returns>
    bool IsConnectedToDevice(string bluetoothAddress);

    /// <summary>
    /// Checks if Bluetooth is supported
    /// </summary>
    /// <returns></returns>
    bool CheckConnectionSupport();

    /// <summary>
    /// Start scanning for devices
    /// </summary>
    void StartBluetoothScan();

    /// <summary>
    /// Stop scanning for devices
    /// </summary>
    void StopBluetoothScan();

    /// <summary>
    /// Connect to a timer
    /// </summary>
    /// <param name="bluetoothAddress"></param>
    Task ConnectToDevice(string bluetoothAddress);

    /// <summary>
    /// Confirm a Pin which is required for establishing connection
    /// </summary>
    /// <param name="bluetoothAddress"></param>
    /// <param name="pin"></param>
    /// <param name="nativeMac"></param>
    void ConfirmPin(string bluetoothAddress, string pin, bool isPinEncrypted, string nativeMac);

    /// <summary>
    /// Changes a pin according to a device
    /// </summary>
    /// <param name="bluetoothAddress"></param>
    /// <param name="newPin"></param>
    /// <param name="oldPin"></param>
    /// <param name="nativeMac"></param>
    void ChangePin(string bluetoothAddress, string newPin, string oldPin, string nativeMac);

    /// <summary>
    /// Removes a pin from a device
    /// </summary>
    /// <param name="bluetoothAddress"></param>
    /// <param name="pin"></param>
    /// <param name="nativeMac"></param>
    void RemovePin(string bluetoothAddress, string pin, string nativeMac);

    /// <summary>
    /// Disconnects a timer gently. This is the most important disconnect for usual operation
    /// </summary>
    /// <param name="bluetoothAddress"></param>
    void DisconnectDevice(string bluetoothAddress);

    /// <summary>
    /// Disconnects all channel extensions and also the main timer
    /// </summary>
    void DisconnectAll();

    /// <summary>
    /// Reads serial number from device (does not work in the bootloader)
    /// </summary>
    /// <param name="bluetoothAddress"></param>
    Task<string> ReadSerialNumber(string bluetoothAddress);

    /// <summary>
    /// Reads timer type which e.g. B10 or B25
    /// </summary>
    /// <param name="bluetoothAddress"></param>
    Task<DeviceInfo> ReadTimerType(string bluetoothAddress);

    /// <summary>
    /// Reads technical characteristics of timer and its connected channel extensions
    /// </summary>
    /// <param name="bluetoothAddress"></param>
    Task<List<IExtension>> ReadTimerExtensions(string bluetoothAddress);

    /// <summary>
    /// Reads firmware version
    /// </summary>
    /// <param name="bluetoothAddress"></param>
    Task<string> ReadFirmwareVersion(string bluetoothAddress);

    /// <summary>
    /// Reads EEPROM version
    /// </summary>
    /// <param name="bluetoothAddress"></param>
    Task<string> ReadEEPROMVersion(string bluetoothAddress);

    /// <summary>
    /// Reads bootloader version
    /// </summary>
    /// <param name="bluetoothAddress"></param>
    Task<string> ReadBootloaderVersion(string bluetoothAddress);

    /// <summary>
    /// Reads the name of timer, visible to all Bluetooth users in the vicinity
    /// </summary>
    /// <param name="bluetoothAddress"></param>
    Task<string> ReadTimerName(string bluetoothAddress);

    /// <summary>
    /// Sends time to device
    /// </summary>
    /// <param name="bluetoothAddress"></param>
    /// <param name="time"></param>
    Task<bool> SendTime(string bluetoothAddress, DateTime time);

    /// <summary>
    /// Reads time from device
    /// </summary>
    /// <param name="bluetoothAddress"></param>
    Task<DateTime> ReadTime(string bluetoothAddress);

    /// <summary>
    /// Resets the actual service hour counter of a channel
    /// </summary>
    /// <param name="bluetoothAddress"></param>
    /// <param name="channelNrWithOffset"></param>
    Task<bool> ResetServiceHourCounterActual(string bluetoothAddress, int channelNrWithOffset);

    /// <summary>
    /// Subtract the line load of actual from total
    /// </summary>
    Task<bool> ResetServiceHourCounterTotal(string bluetoothAddress, int channelId);

    /// <summary>
    /// Writes channel state directly to a specific timer channel
    /// </summary>
    Task<bool> WriteChannelState(string bluetoothAddress, int channelNr, ChannelStateType channelState, int delay = 0);

    /// <summary>
    /// Reads channel state from a specific timer channel
    /// </summary>
    /// <param name="bluetoothAddress"></param>
    /// <param name="channelNr"></param>
    /// <returns></returns>
    Task<ChannelState> ReadChannelState(string bluetoothAddress, int channelNr);

    /// <summary>
    /// Sends a switching program to a device
    /// </summary>
    /// <param name="bluetoothAddress"></param>
    /// <param name="timerProgram"></param>
    void SendTimerProgram(string bluetoothAddress, ITimerProgram timerProgram);

    /// <summary>
    /// Receives a switching program from a device
    /// </summary>
    /// <param name="bluetoothAddress"></param>
    Task ReceiveTimerProgram(string bluetoothAddress);

    /// <summary>
    /// Writes the four settings: Gps, date and time, day light saving time, time zone offset to device
    /// </summary>
    /// <param name="bluetoothAddress"></param>
    /// <param name="timer"></param>
    void SendTimerSettings(string bluetoothAddress, ITimer timer);

    /// <summary>
    /// Write settings, channel configuration and channel properties and program
    /// </summary>
    /// <param name="timer"></param>
    Task<bool> SendTimerData(string bluetoothAddress, ITimer timer, ITimerProgram timerProgram);

    /// <summary>
    /// Reads all the four settings from a device: Gps, date and time, day light saving time, time zone offset
    /// </summary>
    /// <param name="timer"></param>
    Task ReceiveTimerSettings(ITimer timer);

    /// <summary>
    /// Initializes firmware update file from local disk
    /// </summary>
    /// <param name="bleUpdateFilepath">Local path to IOTA firmware file</param>
    Task<bool> InitFirmwareUpdateFile(string bleUpdateFilepath);

    /// <summary>
    /// Method to try to get the Bootloader version
    /// </summary>
    Task<string> TryGetBootloader();

    /// <summary>
    /// Sets a percentage update progress
    /// </summary>
    /// <param name="percentage"></param>
    void SetAllowedPercentage(int percentage);

    /// <summary>
    /// Starts a firmware update of a specific device
    /// </summary>
    /// <param name="bleMacAddress">Bluetooth MAC address of device</param>
    /// <param name="suspendProgress">string if the progress should be suspend from 60% to 70% while android is deploying the hex file</param>
    void StartDeviceFirmwareUpdate(string bleMacAddress, bool suspendProgress);

    /// <summary>
    /// Starts device firmware update
    /// </summary>
    /// <param name="bluetoothAddress"></param>
    /// <param name="dfuFilePath"></param>
    /// <param name="fromServer"></param>
    /// <param name="timerInBootloader"></param>
    void StartDeviceFirmwareUpdate(string bluetoothAddress, string dfuFilePath, bool fromServer, bool timerInBootloader);

    /// <summary>
    /// Cleans up after a firmware update
    /// </summary>
    void CleanUpFirmwareUpdate();

    /// <summary>
    /// Cancels a firmware update
    /// </summary>
    void CancelUpdate();

    /// <summary>
    /// Restarts device
    /// This called right after a firmware update
    /// </summary>
    void RestartDeviceAfterFirmwareUpdate();

    /// <summary>
    /// Tries to find extensions while device communications
    /// </summary>
    /// <param name="extensions"></param>
    Task<bool> TryFindExtensions(List<IExtension> extensions);

    /// <summary>
    /// Sync time
    /// </summary>
    /// <returns></returns>
    Task SynchronizeTime(string bluetoothAddress);

    /// <summary>
    /// Reads the timer type in firmware update context as a raw integer code rather than as
    /// DeviceInfo.
    /// </summary>
    Task<int> FWUpdateReadTimerType(string bluetoothAddress);
  }
}
