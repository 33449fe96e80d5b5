namespace Welnodex.V16.Core.Interfaces.Common
{
  using Welnodex.V16.Core.Interfaces.Devices;
  using Welnodex.V16.Core.Interfaces.Enums;
  using Welnodex.V16.Core.Interfaces.Utils.Connection;
  using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
  using System;
  using System.Threading.Tasks;

  /// <summary>
  /// Represents a connection to a LAN gateway which provides its service as a web server (TCP / IP)
  /// </summary>
  public interface ILanConnection
  {
    /// <summary>
    /// LAN gateway was found in the network
    /// </summary>
    event EventHandler<LanGatewayDiscoveredEventArgs> LanGatewayDiscovered;

    /// <summary>
    /// Not so bad failed one when no LAN gateway at all was found
    /// </summary>
    event EventHandler<DeviceDiscoveredEventArgs> LanGatewayDiscoveryFailed;

    /// <summary>
    /// if a communication issue came up
    /// </summary>
    event EventHandler<ConnectionErrorEventArgs> ConnectionError;

    /// <summary>
    /// Show update progress in UI
    /// </summary>
    event EventHandler<FirmwareUpdateProgressEventArgs> FirmwareUpdateProgress;

    /// <summary>
    /// Show update process is complete
    /// </summary>
    event EventHandler<FirmwareUpdateCompleteEventArgs> FirmwareUpdateComplete;

    /// <summary>
    /// Firmware update of LAN gateway is available
    /// </summary>
    event EventHandler<FirmwareUpdateAvailableEventArgs> FirmwareUpdateAvailable;

    /// <summary>
    /// event handler when scan is started
    /// </summary>
    event EventHandler<EventArgs> NetworkScanStarted;

    /// <summary>
    /// event handler when scan is stopped
    /// </summary>
    event EventHandler<EventArgs> NetworkScanStopped;

    /// <summary>
    /// Network discovery of LAN Gateways
    /// </summary>
    void StartLanScan();

    /// <summary>
    /// Check if ping is successful
    /// </summary>
    /// <param name="ipAddress">ipAddress of device</param>
    Task<bool> PingDevice(string ipAddress);

    /// <summary>
    /// Tries to find device by ip address
    /// </summary>
    /// <param name="ipAddress"></param>
    /// <param name="port"></param>
    void TryFindDeviceByIpAddress(string ipAddress, string port);

    /// <summary>
    /// Sends net config to a LAN gateway
    /// </summary>
    /// <param name="lanGateway"></param>
    /// <param name="pin"></param>
    Task<ConnectionResult> SendNetConfig(ILanGateway lanGateway, string pin);

    /// <summary>
    /// Sends settings to a LAN gateway 
    /// </summary>
    /// <param name="lanGateway"></param>
    /// <param name="pin"></param>
    Task<ConnectionResult> SendSettings(ILanGateway lanGateway, string pin);

    /// <summary>
    /// Sends a program to a LAN gateway
    /// </summary>
    /// <param name="lanGateway"></param>
    /// <param name="pin"></param>
    /// <param name="sysId"></param>
    /// <param name="timerProgram"></param>
    Task<ConnectionResult> SendProgram(ILanGateway lanGateway, string pin, string sysId, ITimerProgram timerProgram);

    /// <summary>
    /// Sends a channel state to a LAN gateway.
    /// </summary>
    /// <param name="lanGateway"></param>
    /// <param name="pin"></param>
    /// <param name="sysId"></param>
    /// <param name="channelId"></param>
    /// <param name="channelStateType"></param>
    Task<ConnectionResult> SendChannelState(ILanGateway lanGateway, string pin, string sysId, string channelId, ChannelStateType channelStateType);

    /// <summary>
    /// Sets a pin
    /// </summary>
    /// <param name="ipAddress"> ip address</param>
    /// <param name="port"></param>
    /// <param name="macAddress"> mac address</param>
    /// <param name="pin">new pin</param>
    /// <param name="sysId"> system id</param>
    Task<ConnectionResult> SetPin(string ipAddress, string port, string macAddress, string pin, string sysId);

    /// <summary>
    /// Change pin
    /// </summary>
    /// <param name="ipAddress"> ip address</param>
    /// <param name="port"></param>
    /// <param name="macAddress"> mac address</param>
    /// <param name="pin">new pin</param>
    /// <param name="oldPin">old pin</param>
    /// <param name="sysId">system id</param>
    Task<ConnectionResult> ChangePin(string ipAddress, string port, string macAddress, string pin, string oldPin, string sysId);

    /// <summary>
    /// Remove pin
    /// </summary>
    /// <param name="ipAddress"> ip address</param>
    /// <param name="port"></param>
    /// <param name="macAddress"> mac adress</param>
    /// <param name="pin">old pin</param>
    /// <param name="sysId">system id</param>
    Task<ConnectionResult> RemovePin(string ipAddress, string port, string macAddress, string pin, string sysId);

    /// <summary>
    /// Receives status from a LAN gateway
    /// </summary>
    /// <param name="ipAddress"></param>
    /// <param name="port"></param>
    Task<ConnectionResult> ReceiveStatus(string ipAddress, string port);

    /// <summary>
    /// Receives net config from a LAN gateway
    /// </summary>
    /// <param name="ipAddress"></param>
    /// <param name="port"></param>
    /// <param name="macAddress"></param>
    /// <param name="pin"></param>
    Task<ConnectionResult> ReceiveNetConfig(string ipAddress, string port, string macAddress, string pin);

    /// <summary>
    /// Receives settings from a LAN gateway
    /// </summary>
    /// <param name="ipAddress"></param>
    /// <param name="port"></param>
    /// <param name="macAddress"></param>
    /// <param name="pin"></param>
    Task<ConnectionResult> ReceiveSettings(string ipAddress, string port, string macAddress, string pin);

    /// <summary>
    /// Receives timer program from a LAN gateway
    /// </summary>
    /// <param name="ipAddress"></param>
    /// <param name="port"></param>
    /// <param name="macAddress"></param>
    /// <param name="pin"></param>
    /// <param name="sysId"></param>
    Task<ConnectionResult> ReceiveProgram(string ipAddress, string port, string macAddress, string pin, string sysId);

    /// <summary>
    /// Receives a channel state from a LAN gateway
    /// </summary>
    /// <param name="ipAddress"></param>
    /// <param name="port"></param>
    /// <param name="macAddress"></param>
    /// <param name="pin"></param>
    /// <param name="sysId"></param>
    /// <param name="channelId"></param>
    Task<ConnectionResult> ReceiveChannelState(string ipAddress, string port, string macAddress, string pin, int sysId, int channelId);

    /// <summary>
    /// Initializes firmware file
    /// </summary>
    /// <param name="filePath"></param>
    /// <param name="fromServer"></param>
    Task<string> InitFirmwareUpdateFile(string filePath, bool fromServer);

    /// <summary>
    /// Method to try to get the Bootloader version
    /// </summary>
    /// <param name="ipAddress"></param>
    Task<string> TryGetBootloader(string ipAddress);

    /// <summary>
    /// Starts firmware update
    /// </summary>
    /// <param name="address"></param>
    void StartFirmwareUpdate(string address);

    /// <summary>
    /// Cleans up after firmware update
    /// </summary>
    void CleanUpFirmwareUpdate();

    /// <summary>
    /// Cancels firmware update
    /// </summary>
    void CancelUpdate();
  }
}
