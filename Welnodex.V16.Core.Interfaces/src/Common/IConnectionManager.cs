namespace Welnodex.V16.Core.Interfaces.Common
{
  using Welnodex.V16.Core.Interfaces.Devices;
  using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
  using System;
  using System.Threading.Tasks;

  /// <summary>
  /// Represents the manager of all connections (Bluetooth, LAN and cloud) to the selected timer,
  /// its channel extensions and LAN gateways
  /// </summary>
  public interface IConnectionManager
  {
    /// <summary>
    /// Bluetooth connection
    /// </summary>
    ITimerConnection BluetoothConnection { get; set; }

    /// <summary>
    /// LAN connection
    /// </summary>
    ILanConnection LanConnection { get; set; }

    /// <summary>
    /// Cloud (IoT) connection
    /// </summary>
    IAwsConnection AwsConnection { get; set; }

    /// <summary>
    /// Selected timer
    /// </summary>
    ITimer Timer { get; }

    /// <summary>
    /// True, if the selected timer is connected
    /// </summary>
    bool IsTimerConnected { get; }

    /// <summary>
    /// True, while connecting
    /// </summary>
    bool IsConnecting { get; set; }

    /// <summary>
    /// True, if channel extensions are connected as well
    /// </summary>
    bool UseChannelExtensions { get; set; }

    /// <summary>
    /// Connecting started
    /// </summary>
    event EventHandler ConnectingStarted;

    /// <summary>
    /// Connecting stopped
    /// </summary>
    event EventHandler ConnectingStopped;

    /// <summary>
    /// Status message of the connection
    /// </summary>
    event EventHandler<ConnectionStatusEventArgs> ConnectionStatus;

    /// <summary>
    /// A transmission started; the argument is the localization key of its text
    /// </summary>
    event EventHandler<string> StartProgress;

    /// <summary>
    /// Progress of receiving
    /// </summary>
    event EventHandler<ProgressEventArgs> ReceiveProgress;

    /// <summary>
    /// Progress of sending
    /// </summary>
    event EventHandler<ProgressEventArgs> SendProgress;

    /// <summary>
    /// A transmission stopped; the argument is the localization key of its text
    /// </summary>
    event EventHandler<string> StopProgress;

    /// <summary>
    /// Timer program received
    /// </summary>
    event EventHandler<TimerProgramReceivedEventArgs> TimerProgramReceived;

    /// <summary>
    /// A firmware update is available
    /// </summary>
    event EventHandler<FirmwareUpdateAvailableEventArgs> FirmwareUpdateAvailable;

    /// <summary>
    /// The device asks for its PIN
    /// </summary>
    event EventHandler<DeviceConnectionEventArgs> PinRequired;

    /// <summary>
    /// The PIN was wrong
    /// </summary>
    event EventHandler<DeviceConnectionEventArgs> PinFailed;

    /// <summary>
    /// The PIN was right
    /// </summary>
    event EventHandler<DeviceConnectionEventArgs> PinSuccessful;

    /// <summary>
    /// Status of a transmission to a group
    /// </summary>
    event EventHandler<TransmissionEventArgs> TransmissionStatus;

    /// <summary>
    /// Connects to the selected timer
    /// </summary>
    Task<bool> Connect();

    /// <summary>
    /// Disconnects all devices
    /// </summary>
    Task<bool> Disconnect();

    /// <summary>
    /// Receives settings and program of the selected timer
    /// </summary>
    void ReceiveTimerSettingsAndTimerProgram();

    /// <summary>
    /// Sends settings and program to the selected timer
    /// </summary>
    void SendTimerSettingsAndTimerProgram();

    /// <summary>
    /// Releases all connections
    /// </summary>
    Task CleanUp();

    /// <summary>
    /// Sends the Bluetooth PIN the user entered
    /// </summary>
    void ConfirmBlePin(string pin, bool isPinEncrypted);

    /// <summary>
    /// Starts checking the online state of LAN gateways periodically
    /// </summary>
    void StartLanAutoScan();

    /// <summary>
    /// Stops checking the online state of LAN gateways
    /// </summary>
    void StopLanAutoScan();

    /// <summary>
    /// Sends a program to every timer of a group
    /// </summary>
    void SendProgramToGroup(IGroup group, ITimerProgram program);
  }
}
