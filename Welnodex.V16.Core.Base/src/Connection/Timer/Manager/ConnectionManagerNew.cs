using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Welnodex.V16.Core.Base.Helper;
using Welnodex.V16.Core.Base.Helpers;
using Welnodex.V16.Core.Interfaces;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Devices.Commands.Lan.Utils;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Extensions;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils.Connection;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using Xamarin.Forms;

namespace Welnodex.V16.Core.Base.Connection.Timer.Manager
{
    public class ConnectionManagerNew : IConnectionManagerNew
    {
        #region Fields

        public bool ConnectionStateChanged;

        /// <summary>
        /// Backing flag for InProgress. It is set when a settings/program receive or a send starts,
        /// and cleared when the transfer completes, fails or StopTransmission runs, so that a
        /// second transfer cannot start on top of the first.
        /// </summary>
        private bool _inProgress;

        /// <summary>
        /// Created anew by StartLanAutoScan and passed to PeriodicTask.Run; StopLanAutoScan cancels
        /// whichever source was created last.
        /// </summary>
        private CancellationTokenSource _periodicTaskCancellation;

        /// <summary>
        /// False during a timer connect and true during an extension connect, so
        /// OnTimerConnectionFailed can pass a failure on to OnExtensionConnectionFailed when the
        /// attempt in flight was for an extension.
        /// </summary>
        private bool _isConnectingExtension = false;

        /// <summary>
        /// Created on iOS before TryFindExtensions and completed right after it, so CleanUp can
        /// wait up to 5 s for a running match; InitConnecting resets it to null.
        /// </summary>
        private TaskCompletionSource<bool> _taskMatchingExtensions;
        /// <summary>
        /// Replaced at each timer or extension connect request and completed by OnTimerConnected,
        /// OnTimerConnectionFailed and OnExtensionConnectionFailed; CleanUp waits up to 5 s on it
        /// before disconnecting.
        /// </summary>
        private TaskCompletionSource<bool> _taskConnecting;
        /// <summary>
        /// FIFO of channel extensions still waiting to connect. ConnectChannelExtensions fills it
        /// and ConnectExtensionFroQueue takes one entry per call, so only one extension connect is
        /// requested at a time.
        /// </summary>
        private readonly Queue<IChannelExtension> _extensionsToConnect;
        /// <summary>
        /// Completed by OnTimerDisconnected or OnExtensionDisconnected; DisconnectConnection
        /// creates it before requesting a disconnect and waits up to 1000 ms for it.
        /// </summary>
        private TaskCompletionSource<bool> _tsc;

        #endregion

        #region Constructor

        /// <summary>
        /// Only stores the services and creates the empty extension queue; no handler is attached
        /// to any connection until a connect or transfer starts.
        /// </summary>
        public ConnectionManagerNew(IDataService dataService, ITimerConnectionNew connection, ILanConnection lanConnection, IAwsConnection awsConnection)
        {
            DataService = dataService;
            BluetoothConnection = connection;
            LanConnection = lanConnection;
            AwsConnection = awsConnection;
            _extensionsToConnect = new Queue<IChannelExtension>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Read from DataService on every access, so if the selection changes, every method after
        /// that point works on the new timer, even in the middle of a running chain.
        /// </summary>
        public ITimer Timer => DataService.SelectedTimer;

        /// <summary>
        /// Source of the address, port and Bluetooth address used by the LAN PIN methods; it is
        /// read anew on each call.
        /// </summary>
        public ILanGateway LanGateway => DataService.SelectedLanGateway;

        /// <summary>
        /// False when no timer is selected. ConnectTimerAndExtensions uses it to decide whether to
        /// scan and whether to give up as offline.
        /// </summary>
        public bool IsTimerOnline => Timer?.OnlineState ?? false;

        /// <summary>
        /// The setter ignores a value equal to the current one and raises no notification.
        /// </summary>
        public bool InProgress
        {
            get => _inProgress;
            set
            {
                if (_inProgress == value) return;
                _inProgress = value;
            }
        }

        private IDataService DataService { get; }


        #endregion

        #region IConnectionManager

        #region Public

        /// <summary>
        /// With no selected timer, Guid.Empty is passed to the Bluetooth connection.
        /// </summary>
        public bool IsTimerConnected => IsDeviceConnected(Timer?.Id ?? Guid.Empty);

        /// <summary>
        /// Gives false when no Bluetooth connection is set.
        /// </summary>
        public bool IsDeviceConnected(Guid id)
        {
            return BluetoothConnection?.IsConnectedToDevice(id) ?? false;
        }

        /// <summary>
        /// Set true by ConnectTimerAndExtensions and false by StopConnecting. While it is true,
        /// Connect refuses to start again, and OnTimerDisconnected treats a disconnect as a
        /// connection failure.
        /// </summary>
        public bool IsConnecting { get; set; }

        /// <summary>
        /// When false, a B20 timer still has its extension list read and merged, but no extension
        /// is connected.
        /// </summary>
        public bool UseChannelExtensions { get; set; }

        #region Events

        /// <summary>
        /// Both are raised with null event args: ConnectingStarted at the start of each connect
        /// run, ConnectingStopped from each StopConnecting call.
        /// </summary>
        public event EventHandler ConnectingStarted;
        public event EventHandler ConnectingStopped;
        public event EventHandler<DeviceConnectionEventArgs> TimerConnected;
        public event EventHandler<DeviceConnectionEventArgs> TimerConnectionFailed;
        public event EventHandler<DeviceDisconnectedEventArgs> TimerDisconnected;
        public event EventHandler<DeviceConnectionEventArgs> ExtensionConnected;
        public event EventHandler<DeviceConnectionEventArgs> ExtensionConnectionFailed;
        public event EventHandler<DeviceDisconnectedEventArgs> ExtensionDisconnected;

        /// <summary>
        /// Carries a level, a device name (null for some messages) and an array of text parts, such
        /// as "isConnecting", or a count followed by "channelExtension"/"channelExtensions".
        /// </summary>
        public event EventHandler<ConnectionStatusEventArgs> ConnectionStatus;
        /// <summary>
        /// StartProgress carries a tag for the transfer that is starting; StopProgress carries
        /// "transferCompleted" on success and an empty string after an error or StopTransmission.
        /// </summary>
        public event EventHandler<string> StartProgress;
        public event EventHandler<ProgressEventArgs> ReceiveProgress;
        public event EventHandler<ProgressEventArgs> SendProgress;
        public event EventHandler<string> StopProgress;

        public event EventHandler<TimerSettingsReceivedEventArgs> TimerSettingsReceived;
        public event EventHandler<TimerProgramReceivedEventArgs> TimerProgramReceived;

        /// <summary>
        /// TimerChannelsInitialized is raised with the selected Timer as sender;
        /// ExtensionChannelsInitialized is raised once the extension queue is empty after a
        /// connected or failed event.
        /// </summary>
        public event EventHandler<DeviceConnectionEventArgs> TimerChannelsInitialized;
        public event EventHandler<DeviceConnectionEventArgs> ExtensionChannelsInitialized;
        public event EventHandler<FirmwareUpdateAvailableEventArgs> FirmwareUpdateAvailable;

        public event EventHandler<DeviceConnectionEventArgs> PinRequired;
        public event EventHandler<DeviceConnectionEventArgs> PinFailed;
        public event EventHandler<DeviceConnectionEventArgs> PinSuccessful;

        /// <summary>
        /// Raised only by SendProgramToGroup, once for the start and then for each timer in the
        /// group.
        /// </summary>
        public event EventHandler<TransmissionEventArgs> TransmissionStatus;

        #endregion

        #endregion

        #region Connect / Disconnect

        /// <summary>
        /// Returns false without doing anything when a connect is already running, or when the
        /// timer is connected and its properties are loaded. Otherwise it returns the result of
        /// ConnectTimerAndExtensions, where true only means that the link request was issued;
        /// whether the link came up is reported later through TimerConnected or
        /// TimerConnectionFailed.
        /// </summary>
        public async Task<bool> Connect()
        {
            if (IsConnecting)
            {
                return false;
            }

            // A connected timer whose TimerProperties are still null goes through the connect
            // chain again, so its type and details are read.
            if (IsTimerConnected && Timer.TimerProperties != null)
            {
                return false;
            }

            // Calls InitCancellation on the Bluetooth connection and drops the completion sources
            // of an earlier attempt, so CleanUp does not wait on tasks that belong to an old run.
            InitConnecting();
            return await ConnectTimerAndExtensions();
        }

        /// <summary>
        /// Runs without awaiting anything. It returns false when the timer is not connected;
        /// otherwise it disconnects every device, raises ConnectingStopped and returns true.
        /// </summary>
        public async Task<bool> Disconnect()
        {
            if (!IsTimerConnected)
            {
                return false;
            }

            DisconnectTimerAndExtensions();
            return true;
        }

        /// <summary>
        /// The guard checks the timer link, not the device given by id, so an extension can only be
        /// disconnected here while the timer is connected.
        /// </summary>
        public async Task<bool> DisconnectSingleDevice(Guid id)
        {
            if (!IsTimerConnected)
            {
                return false;
            }

            await BluetoothConnection.DisconnectDevice(id);
            StopConnecting();
            return true;
        }

        #endregion

        #region Bluetooth Communication

        /// <summary>
        /// async void, so callers cannot await it; the results arrive as events. Settings are read
        /// first, OnTimerSettingsReceived chains into HandleReceiveTimerProgram, and
        /// OnTimerProgramReceived ends the transfer with StopProgress "transferCompleted".
        /// </summary>
        public async void ReceiveTimerSettingsAndTimerProgram()
        {
            // Returns silently, without StartProgress, when a transfer is running, the timer is
            // not connected or Bluetooth is not enabled.
            if (InProgress) return;
            if (!IsTimerConnected)
            {
                return;
            }
            if (!await BluetoothConnection.IsConnectionEnabled())
            {
                return;
            }

            InProgress = true;
            StartProgress?.Invoke(this, "receiveTimerSettings");

            try
            {
                // Removing before adding keeps each handler attached once; a handler left over
                // from an aborted read would otherwise run twice per event.
                RemoveReceiveTimerSettingsEvents();
                AddReceiveTimerSettingsEvents();
                // On success InProgress stays set after this await; it is cleared only by
                // OnTimerProgramReceived, StopTransmission or an error path.
                await BluetoothConnection.ReceiveTimerSettings(Timer);
            }
            catch (Exception e)
            {
                Logger.Write(Level.ERROR, $"{nameof(ConnectionManager)}->{nameof(ReceiveTimerSettingsAndTimerProgram)}: Error on receiving timer settings and program: {e}");
                ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.ERROR, Timer.Name, new[] { "settingsReceiveError" }));
                // On failure the handlers are detached and InProgress is cleared, so a later
                // transfer is not blocked.
                RemoveReceiveTimerSettingsEvents();
                InProgress = false;
                StopProgress?.Invoke(this, string.Empty);
            }
        }

        /// <summary>
        /// Second stage of ReceiveTimerSettingsAndTimerProgram, reached through
        /// OnTimerSettingsReceivedSuccessfully. It does not check InProgress, because the settings
        /// stage still holds it set when this runs.
        /// </summary>
        private async void HandleReceiveTimerProgram()
        {
            if (!IsTimerConnected)
            {
                return;
            }
            if (!await BluetoothConnection.IsConnectionEnabled())
            {
                return;
            }

            InProgress = true;
            StartProgress?.Invoke(this, "receiveProgram");

            try
            {
                // Same remove-then-add pattern as the settings stage; ReadProgress was detached by
                // OnTimerSettingsReceived and is attached again here for the program read.
                RemoveReceiveTimerProgramEvents();
                AddReceiveTimerProgramEvents();
                await BluetoothConnection.ReceiveTimerProgram(Timer.Id);
            }
            catch (Exception e)
            {
                Logger.Write(Level.ERROR, $"{nameof(ConnectionManager)}->{nameof(HandleReceiveTimerProgram)}: Error on receiving timer program: {e}");
                ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.ERROR, Timer.Name, new[] { "programReceiveError" }));
                RemoveReceiveTimerProgramEvents();
                InProgress = false;
                StopProgress?.Invoke(this, string.Empty);
            }
        }

        /// <summary>
        /// Completion is detected by OnSendTimerDataProgress when the written command count reaches
        /// the total. A false result from SendTimerData and a thrown exception both take the error
        /// path with "sendingError".
        /// </summary>
        public async void SendTimerSettingsAndTimerProgram()
        {
            if (InProgress) return;
            if (!IsTimerConnected)
            {
                return;
            }

            InProgress = true;
            StartProgress?.Invoke(this, "transferstarted");

            try
            {
                RemoveSendTimerDataEvents();
                AddSendTimerDataEvents();

                // Sync time
                if (this.Timer.TimerSettings.TimeSync)
                {
                    // Runs before the program send and only when the timer's TimeSync setting is
                    // on.
                    await BluetoothConnection.SynchronizeTime(Timer.Id);
                }

                // Send program
                if (!await BluetoothConnection.SendTimerData(Timer.Id, Timer, DataService.SelectedTimer.TimerProgram))
                {
                    // Reached when SendTimerData returns false. The program passed in is
                    // DataService.SelectedTimer.TimerProgram, which belongs to the same object as
                    // Timer. On a true result InProgress stays set until write progress reports
                    // completion.
                    Logger.Write(Level.ERROR, $"{nameof(ConnectionManager)}->{nameof(SendTimerSettingsAndTimerProgram)}: Error on sending program");
                    ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.ERROR, Timer.Name, new[] { "sendingError" }));
                    RemoveSendTimerDataEvents();
                    InProgress = false;
                    StopProgress?.Invoke(this, string.Empty);
                }
            }
            catch (Exception e)
            {
                Logger.Write(Level.ERROR, $"{nameof(ConnectionManager)}->{nameof(SendTimerSettingsAndTimerProgram)}: {e}");
                ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.ERROR, Timer.Name, new[] { "sendingError" }));
                RemoveSendTimerDataEvents();
                InProgress = false;
                StopProgress?.Invoke(this, string.Empty);
            }
        }

        /// <summary>
        /// Detaches all transfer handlers and clears InProgress. Nothing is called on
        /// BluetoothConnection here, so a running transfer is no longer observed rather than
        /// stopped.
        /// </summary>
        public void StopTransmission()
        {
            RemoveReceiveTimerSettingsEvents();
            RemoveReceiveTimerProgramEvents();
            RemoveSendTimerDataEvents();
            InProgress = false;
            StopProgress?.Invoke(this, string.Empty);
        }

        /// <summary>
        /// Detaching first means a repeated settings event cannot start a second program read.
        /// </summary>
        private void OnTimerSettingsReceived(object sender, TimerSettingsReceivedEventArgs e)
        {
            RemoveReceiveTimerSettingsEvents();
            TimerSettingsReceived?.Invoke(sender, e);
            OnTimerSettingsReceivedSuccessfully();
        }

        /// <summary>
        /// Stamps LastTransmitted with local DateTime.Now ticks (100 ns units) before forwarding,
        /// so subscribers see the new stamp.
        /// </summary>
        private void OnTimerProgramReceived(object sender, TimerProgramReceivedEventArgs e)
        {
            RemoveReceiveTimerProgramEvents();
            Timer.LastTransmitted = DateTime.Now.Ticks;
            TimerProgramReceived?.Invoke(sender, e);
            InProgress = false;
            StopProgress?.Invoke(this, "transferCompleted");
        }

        /// <summary>
        /// HandleReceiveTimerProgram is async void, so this returns before the program read
        /// finishes.
        /// </summary>
        private void OnTimerSettingsReceivedSuccessfully()
        {
            HandleReceiveTimerProgram();
        }

        private void OnReceiveProgress(object sender, ProgressEventArgs e)
        {
            ReceiveProgress?.Invoke(sender, e);
        }

        /// <summary>
        /// Each progress report refreshes LastTransmitted. Completion is WrittenCommandsCount &gt;=
        /// TotalWriteCommandCount: for example 40 of 40 detaches the handler, clears InProgress and
        /// raises "transferCompleted", while 39 of 40 only forwards progress. A total of 0
        /// completes on the first report.
        /// </summary>
        private void OnSendTimerDataProgress(object sender, ProgressEventArgs args)
        {
            Timer.LastTransmitted = DateTime.Now.Ticks;
            SendProgress?.Invoke(sender, args);

            if (args.WrittenCommandsCount >= args.TotalWriteCommandCount)
            {
                RemoveSendTimerDataEvents();
                InProgress = false;
                StopProgress?.Invoke(this, "transferCompleted");
            }
        }

        /// <summary>
        /// The settings and program stages both attach OnReceiveProgress to ReadProgress. Removing
        /// a handler that is not attached has no effect, so every Remove method can be called
        /// unconditionally during cleanup.
        /// </summary>
        private void AddReceiveTimerSettingsEvents()
        {
            BluetoothConnection.ReadProgress += OnReceiveProgress;
            BluetoothConnection.TimerSettingsReceived += OnTimerSettingsReceived;
        }

        private void RemoveReceiveTimerSettingsEvents()
        {
            BluetoothConnection.ReadProgress -= OnReceiveProgress;
            BluetoothConnection.TimerSettingsReceived -= OnTimerSettingsReceived;
        }

        private void AddReceiveTimerProgramEvents()
        {
            BluetoothConnection.ReadProgress += OnReceiveProgress;
            BluetoothConnection.TimerProgramReceived += OnTimerProgramReceived;
        }

        private void RemoveReceiveTimerProgramEvents()
        {
            BluetoothConnection.ReadProgress -= OnReceiveProgress;
            BluetoothConnection.TimerProgramReceived -= OnTimerProgramReceived;
        }

        private void AddSendTimerDataEvents()
        {
            BluetoothConnection.WriteProgress += OnSendTimerDataProgress;
        }

        private void RemoveSendTimerDataEvents()
        {
            BluetoothConnection.WriteProgress -= OnSendTimerDataProgress;
        }

        #endregion
        #endregion

        /// <summary>
        /// Connect to timer
        /// </summary>
        protected async Task ConnectToTimer()
        {
            // Removing before adding keeps each timer handler, including the PIN and disconnect
            // handlers, attached once across repeated connects.
            try
            {
                RemoveTimerConnectEvents();
                AddTimerConnectEvents();

                // Marks this as a timer attempt, so a failure event is handled on the timer path.
                _isConnectingExtension = false;
                ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.INFO, Timer.Name, new[] { "isConnecting" }));

                // Fresh source for this attempt; the connected or failed handler completes it, and
                // CleanUp waits on it.
                _taskConnecting = new TaskCompletionSource<bool>();

                await BluetoothConnection.ConnectToDevice(Timer.Id);
            }
            catch (Exception ex)
            {
                // On a thrown request the handlers are detached, the connecting state ends and
                // "connectionFailed" is reported; no TimerConnectionFailed event is raised here.
                Logger.Write(Level.ERROR, $"{nameof(ConnectionManager)}->{nameof(ConnectToTimer)}: {ex}");

                RemoveTimerConnectEvents();
                StopConnecting();
                ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.ERROR, Timer.Name, new[] { "connectionFailed" }));
            }
        }

        protected async void ConnectToExtension(IExtension extension)
        {
            // async void and started from the queue. When the run is cancelled it returns before
            // connecting, and no further entry is dequeued.
            if (ConnectionStopped())
            {
                return;
            }

            try
            {
                RemoveExtensionConnectEvents();
                AddExtensionConnectEvents();

                // Routes any timer failure event raised during this attempt to the extension
                // failure path.
                _isConnectingExtension = true;
                ConnectionStatus?.Invoke(
                    this,
                    new ConnectionStatusEventArgs(Level.INFO, null, new[] { "channelExtension", "-", "isConnecting" }));

                Logger.Write(Level.INFO, "ConnectionManager->ConnectToExtension: connect to " + extension.BluetoothAddress);

                // Replaces the source of the timer attempt; the extension's failure handler
                // completes it.
                _taskConnecting = new TaskCompletionSource<bool>();

                // Connect
                await BluetoothConnection.ConnectToDevice(extension.Id);
            }
            catch (Exception e)
            {
                // The catch does not dequeue the next extension; the queue moves on only from a
                // connected or failed event.
                Logger.Write(Level.ERROR, $"{nameof(ConnectionManager)}->{nameof(ConnectToExtension)}: an error occured: {e.Message}");

                RemoveExtensionConnectEvents();
                ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.ERROR, extension.BluetoothName, new[] { "connectionFailed" }));
            }
        }

        /// <summary>
        /// Raises ConnectingStarted and sets IsConnecting, then makes sure the timer is online
        /// before requesting the link. Returns false when cancelled or still offline, and true once
        /// ConnectToTimer has returned.
        /// </summary>
        private async Task<bool> ConnectTimerAndExtensions()
        {
            ConnectingStarted?.Invoke(this, null);
            IsConnecting = true;

            // The scan and wait happen only when Bluetooth is enabled and the timer is not yet
            // online; with Bluetooth off the offline check below decides.
            if (await BluetoothConnection.IsConnectionEnabled() && !IsTimerOnline)
            {
                BluetoothConnection.StartBluetoothScan();
                await WaitForOnlineTimer(3000);
            }

            // A cancel during the scan wait ends the run here.
            if (ConnectionStopped())
            {
                return false;
            }
            if (!IsTimerOnline)
            {
                // Offline after the wait: reports "offline", ends the connecting state and returns
                // false without requesting a link.
                ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.INFO, Timer.Name, new[] { "offline" }));
                StopConnecting();
                return false;
            }

            await ConnectToTimer();

            return true;
        }

        /// <summary>
        /// Polls Timer.OnlineState every stepSize ms. With 3000 and 50 that is at most 60 delays;
        /// only the delays are counted, so the real wait can be longer. The caller ignores the
        /// returned state and reads IsTimerOnline again.
        /// </summary>
        private async Task<bool> WaitForOnlineTimer(int maxWaitingTime, int stepSize = 50)
        {
            int time = 0;
            while (!Timer.OnlineState && time < maxWaitingTime)
            {
                await Task.Delay(stepSize);
                time += stepSize;
            }

            return Timer.OnlineState;
        }

        /// <summary>
        /// Disconnects every device through the Bluetooth connection and ends the connecting state.
        /// </summary>
        private void DisconnectTimerAndExtensions()
        {
            BluetoothConnection.DisconnectAll();
            StopConnecting();
        }

        /// <summary>
        /// Creates _tsc before the disconnect request, so a disconnect event raised during the
        /// request completes the source for this call. It returns true once OnTimerDisconnected or
        /// OnExtensionDisconnected has completed it.
        /// </summary>
        private async Task<bool> DisconnectConnection(Guid id)
        {
            try
            {
                _tsc = new TaskCompletionSource<bool>();
                BluetoothConnection.DisconnectDevice(id);
                await Task.WhenAny(_tsc.Task, Task.Delay(1000));
                return _tsc.Task.Result;
            }
            catch (Exception e)
            {
                Logger.Write(Level.ERROR, $"{nameof(ConnectionManager)}->{nameof(DisconnectConnection)}: An error occured: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// The order matters. First BluetoothConnection.Cancel runs. Then the connect and transfer
        /// handlers are detached, but the disconnect handlers are kept so the disconnects below
        /// still reach subscribers. Then it waits up to 5 s each for an extension match and a
        /// connect in flight, so at most about 10 s. Only after that are all devices disconnected
        /// and the disconnect handlers removed.
        /// </summary>
        public async Task CleanUp()
        {
            BluetoothConnection.Cancel();
            CleanUpEvents(true);
            if (_taskMatchingExtensions != null)
            {
                await Task.WhenAny(_taskMatchingExtensions.Task, Task.Delay(5000));
            }

            if (_taskConnecting != null)
            {
                await Task.WhenAny(_taskConnecting.Task, Task.Delay(5000));
            }

            DisconnectTimerAndExtensions();
            CleanUpDisconnectEvents();
        }

        /// <summary>
        /// With keepDisconnectEvent true, TimerDisconnected and ExtensionDisconnected stay attached
        /// while all other handlers are removed.
        /// </summary>
        private void CleanUpEvents(bool keepDisconnectEvent = false)
        {
            RemoveReceiveTimerSettingsEvents();
            RemoveReceiveTimerProgramEvents();
            RemoveSendTimerDataEvents();
            RemoveExtensionConnectEvents(keepDisconnectEvent);
            RemoveTimerConnectEvents(keepDisconnectEvent);
        }

        /// <summary>
        /// Final step of CleanUp, after the disconnects have been requested.
        /// </summary>
        private void CleanUpDisconnectEvents()
        {
            RemoveExtensionDisconnectEvents();
            RemoveTimerDisconnectEvents();
        }

        /// <summary>
        /// A null or empty pin is ignored. The other values come from the selected timer, so a
        /// timer must be selected.
        /// </summary>
        public void ConfirmBlePin(string pin, bool isPinEncrypted)
        {
            if (string.IsNullOrEmpty(pin)) return;
            BluetoothConnection.ConfirmPin(Timer.Id, pin, isPinEncrypted, Timer.NativeMac);
        }

        /// <summary>
        /// Only the new pin is checked; an empty old pin is passed through.
        /// </summary>
        public void ChangeBlePin(string newpin, string oldPin)
        {
            if (string.IsNullOrEmpty(newpin)) return;
            BluetoothConnection.ChangePin(Timer.Id, newpin, oldPin, Timer.NativeMac);
        }

        /// <summary>
        /// A null or empty pin is ignored; the request goes to the selected timer.
        /// </summary>
        public void RemoveBlePin(string pin)
        {
            if (string.IsNullOrEmpty(pin)) return;
            BluetoothConnection.RemovePin(Timer.Id, pin, Timer.NativeMac);
        }

        /// <summary>
        /// Only pin is checked here. The empty systemCount test in ChangeLanPin and RemoveLanPin is
        /// not done, so an empty systemCount is passed on to LanConnection.
        /// </summary>
        public async Task<ConnectionResult> SetLanPin(string pin, string systemCount)
        {
            if (string.IsNullOrEmpty(pin))
            {
                return new ConnectionResult(false);
            }

            return await LanConnection.SetPin(LanGateway.NetConfig.GetAddress(), LanGateway.NetConfig.Port, LanGateway.BluetoothAddress, pin, systemCount);
        }

        /// <summary>
        /// All three strings must be non-empty; otherwise an unsuccessful ConnectionResult is
        /// returned without contacting the gateway.
        /// </summary>
        public async Task<ConnectionResult> ChangeLanPin(string newpin, string oldPin, string systemCount)
        {
            if (!string.IsNullOrEmpty(newpin) && !string.IsNullOrEmpty(oldPin) && !string.IsNullOrEmpty(systemCount))
            {
                return await LanConnection.ChangePin(LanGateway.NetConfig.GetAddress(), LanGateway.NetConfig.Port, LanGateway.BluetoothAddress, newpin, oldPin, systemCount);
            }

            return new ConnectionResult(false);
        }

        /// <summary>
        /// Needs both pin and systemCount; otherwise an unsuccessful result is returned locally.
        /// </summary>
        public async Task<ConnectionResult> RemoveLanPin(string pin, string systemCount)
        {
            if (!string.IsNullOrEmpty(pin) && !string.IsNullOrEmpty(systemCount))
            {
                return await LanConnection.RemovePin(LanGateway.NetConfig.GetAddress(), LanGateway.NetConfig.Port, LanGateway.BluetoothAddress, pin, systemCount);
            }

            return new ConnectionResult(false);
        }

        /// <summary>
        /// False when no timer is selected.
        /// </summary>
        public bool IsTimerInBootloader
        {
            get
            {
                if (Timer == null)
                {
                    return false;
                }

                return Timer.IsBootloaderActive;
            }
        }

        /// <summary>
        /// Reads the device info, stores it on the device, applies it as the selected timer's type
        /// and then reports the type name of the selected Timer, not of the device. The firmware
        /// check runs last, because it uses DeviceInfo.
        /// </summary>
        private async Task ReadTimerType(ITalentoDevice device)
        {
            var result = await BluetoothConnection.ReadTimerType(device.Id);
            if (device != null)
            {
                device.DeviceInfo = result;
                Logger.Write(Level.DEBUG, $"{nameof(ConnectionManager)}->{nameof(ReadTimerType)}: {device.BluetoothAddress} Name  {result.TimerShortName} Type {result.TimerType} Firmware/Release {result.FirmwareVersion}/{result.ReleaseVersion}");

                // Runs before the status line, which reads Timer.TimerProperties.TimerTypeName.
                DataService.SetSelectedTimerType(result);
                ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.INFO, Timer.Name, new[] { Timer.TimerProperties.TimerTypeName }, false));

                // Check if there is a firmware update
                CheckFirmwareVersion(device);
            }
        }

        /// <summary>
        /// Same read as ReadTimerType, but it changes neither the selected timer's type nor
        /// ConnectionStatus.
        /// </summary>
        private async Task ReadExtensionType(IExtension extension)
        {
            var result = await BluetoothConnection.ReadTimerType(extension.Id);
            if (extension != null)
            {
                extension.DeviceInfo = result;
                Logger.Write(Level.DEBUG, $"{nameof(ConnectionManager)}->{nameof(ReadExtensionType)}: {extension.BluetoothAddress} Name {result.TimerShortName} Type {result.TimerType} Firmware/Release {result.FirmwareVersion}/{result.ReleaseVersion}");

                // Check if there is a firmware update
                CheckFirmwareVersion(extension);
            }
        }

        /// <summary>
        /// Chooses the server firmware set by the device's exact runtime type. The Timer class
        /// takes the timer sets, B10 or other, and any other type takes the channel extension set.
        /// It then flags an update when the device's firmware or release number is positive and
        /// below the server's. Any exception is logged at DEBUG and dropped.
        /// </summary>
        private void CheckFirmwareVersion(ITalentoDevice device)
        {
            try
            {
                FirmwareInfos firmware;
                // GetType equality is an exact match, so a subclass of Timer falls into the
                // channel extension branch.
                if (device.GetType() == typeof(Welnodex.V16.Core.Base.Timer))
                {
                    // No check is done when no timer is selected or the selected timer is a
                    // template.
                    if (Timer == null || Timer.IsTimerTemplate)
                    {
                        return;
                    }
                    if (device.DeviceInfo.TimerType == TimerType.B10)
                    {
                        // Firmware of Basis10
                        firmware = ApplicationContext.Instance.FirmwareB10;
                    }
                    else
                    {
                        // Firmware of other timers
                        firmware = ApplicationContext.Instance.FirmwareTimer;
                    }
                }
                else
                {
                    // Firmware of channel extension
                    firmware = ApplicationContext.Instance.FirmwareChannelExtensions;
                }

                // Firmware data is loaded?
                if (firmware == null || firmware.Versions.Count < 1)
                {
                    // Firmware data missing or empty: no check.
                    return;
                }

                // Server firmware
                var serverFirmware = Convert.ToInt32(firmware.ServerFirmwareVersion);

                // Check Firmware
                bool status = false;

                // Firmware is compared first; release is compared only when firmware does not
                // flag. For example, firmware 12 against server "14" flags; firmware 0 with
                // release 3 against server release 5 flags through the release test; firmware 14
                // with release 0 does not flag.
                if (device.DeviceInfo.FirmwareVersion > 0 && device.DeviceInfo.FirmwareVersion < serverFirmware)
                {
                    status = true;
                }
                else if (device.DeviceInfo.ReleaseVersion > 0 && device.DeviceInfo.ReleaseVersion < firmware.ServerReleaseVersion)
                {
                    status = true;
                }

                if (status)
                {
                    Logger.Write(Level.DEBUG, "ConnectionManager->CheckFirmwareVersion Firmware update needed.");

                    // Both the status and the event use the selected Timer's name and type even
                    // when device is an extension; the event's sender is the device.
                    ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.INFO, Timer.Name, new[] { Timer.TimerProperties.TimerTypeName }, false));

                    FirmwareUpdateAvailable?.Invoke(device, new FirmwareUpdateAvailableEventArgs(Timer.Name, device.DeviceInfo.FirmwareVersion.ToString(), serverFirmware.ToString()));
                }
            }
            catch (Exception e)
            {
                Logger.Write(Level.DEBUG, "ConnectionManager->CheckFirmwareVersion Error: " + e.Message);
            }
        }

        /// <summary>
        /// Reads the extension list from the timer and reports the count: 1 gives
        /// "channelExtension", any other count gives "channelExtensions". On iOS it then tries to
        /// find the extensions, and after that it merges the read list into
        /// Timer.TimerSettings.Extensions.
        /// </summary>
        private async Task ReadTimerExtensions()
        {
            if (Timer == null)
            {
                Logger.Write(Level.ERROR, $"{nameof(ConnectionManager)}->{nameof(ReadTimerExtensions)}: timer must not be null");
                return;
            }

            var tExtensions = await BluetoothConnection.ReadTimerExtensions(Timer.Id);

            if (tExtensions.Count == 1)
            {
                ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.INFO, Timer.Name, new[] { tExtensions.Count.ToString(), "channelExtension" }));
            }
            else
            {
                ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.INFO, Timer.Name, new[] { tExtensions.Count.ToString(), "channelExtensions" }));
            }

            if (ConnectionStopped())
            {
                return;
            }
            if (tExtensions.Count > 0 && ApplicationContext.Instance.IsPlatformIos())
            {
                _taskMatchingExtensions = new TaskCompletionSource<bool>();

                ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.INFO, Timer.Name, new[] { "matchExtensions" }));
                var result = await BluetoothConnection.TryFindExtensions(tExtensions);
                // Completing the source lets a waiting CleanUp go on as soon as the match ends.
                _taskMatchingExtensions?.TrySetResult(true);

                if (!result)
                {
                    ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.ERROR, Timer.Name, new[] { "failedMatching" }));
                }
                else
                {
                    if (tExtensions.Count == 1)
                    {
                        ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.INFO, Timer.Name, new[] { tExtensions.Count.ToString(), "channelExtension" }));
                    }
                    else
                    {
                        ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.INFO, Timer.Name, new[] { tExtensions.Count.ToString(), "channelExtensions" }));
                    }
                }
            }
            if (ConnectionStopped())
            {
                return;
            }

            // Without settings there is no stored list to merge into, so the read list is dropped.
            if (Timer.TimerSettings == null)
            {
                Logger.Write(Level.ERROR, $"{nameof(ConnectionManager)}->{nameof(ReadTimerExtensions)}: Timer.TimerSettings is null");
                return;
            }
            // With nothing stored yet, the read list becomes the stored list as it is, unsorted.
            if (Timer.TimerSettings.Extensions == null || Timer.TimerSettings.Extensions.Count == 0)
            {
                Timer.TimerSettings.Extensions = tExtensions;
                return;
            }

            // Visits channel offsets 2, 4 and 6. Stored entries at any other offset are left
            // untouched.
            for (int i = 2; i < 7; i+=2)
            {
                var existing = GetExtensionByOffset(Timer.TimerSettings.Extensions, i);
                var read = GetExtensionByOffset(tExtensions, i);

                // Both present: the stored object is kept and only its address, name and id are
                // replaced. Example: stored offsets {2, 4} and read offsets {2, 6} give 2 updated,
                // 4 removed and 6 added, then sorted to [2, 6].
                if (existing != null && read != null)
                {
                    existing.BluetoothAddress = read.BluetoothAddress;
                    existing.BluetoothName = read.BluetoothName;
                    existing.Id = read.Id;
                }

                if (existing == null && read != null)
                {
                    Timer.TimerSettings.Extensions.Add(read);
                }

                if (existing != null && read == null)
                {
                    Timer.TimerSettings.Extensions.Remove(existing);
                }
            }

            // The cast requires every stored entry to be an IChannelExtension; any other entry
            // makes the cast throw.
            Timer.TimerSettings.Extensions = Timer.TimerSettings.Extensions.OrderBy(ex => ((IChannelExtension)ex).ChannelOffset).ToList();
        }

        /// <summary>
        /// Returns the first channel extension with that offset, or null when there is none; a
        /// duplicate offset resolves to the first entry in list order.
        /// </summary>
        private IChannelExtension GetExtensionByOffset(List<IExtension> timerSettingsExtensions, int offset)
        {
            return timerSettingsExtensions.FirstOrDefault(x =>
            {
                if (x is IChannelExtension ext && ext.ChannelOffset == offset)
                {
                    return true;
                }

                return false;
            }) as IChannelExtension;
        }

        /// <summary>
        /// Connects all matched channel extensions
        /// </summary>
        private void ConnectChannelExtensions()
        {
            // Queues every IChannelExtension in the stored list in list order and skips other
            // extension types. The queue is not cleared first, so entries left from an earlier run
            // are connected before these.
            if (Timer == null)
            {
                Logger.Write(Level.ERROR, $"{nameof(ConnectionManager)}->{nameof(ConnectChannelExtensions)}: timer must not be null");
                return;
            }
            foreach (var extension in Timer.TimerSettings.Extensions)
            {
                if (extension is IChannelExtension ext)
                {
                    _extensionsToConnect.Enqueue(ext);
                }
            }

            // Called with no event args, so if the queue is empty this start does nothing and the
            // connecting state is not ended here.
            ConnectExtensionFroQueue();
        }

        /// <summary>
        /// Connects channel extensions on the queue
        /// </summary>
        private void ConnectExtensionFroQueue(DeviceConnectionEventArgs e = null)
        {
            // Called with e null to start and with the handler's args after each extension
            // connects or fails. Example with A and B queued: the start dequeues A, A connected
            // dequeues B, and B failed finds the queue empty with e set, so it ends connecting and
            // raises ExtensionChannelsInitialized with B's args.
            Logger.Write(Level.DEBUG, $"{nameof(ConnectionManager)}->{nameof(ConnectExtensionFroQueue)}: {_extensionsToConnect.Count} Extensions to connect");

            if (_extensionsToConnect.Count > 0)
            {
                ConnectToExtension(_extensionsToConnect.Dequeue());
            }
            else if(e != null)
            {
                StopConnecting();
                ExtensionChannelsInitialized?.Invoke(this, e);
            }
        }

        /// <summary>
        /// Runs before each Connect run, so the cancellation state and the completion sources start
        /// fresh.
        /// </summary>
        private void InitConnecting()
        {
            BluetoothConnection.InitCancellation();
            _taskMatchingExtensions = null;
            _taskConnecting = null;
        }

        /// <summary>
        /// Raises ConnectingStopped whether or not a connect was running, for example from
        /// Disconnect.
        /// </summary>
        private void StopConnecting()
        {
            Logger.Write(Level.DEBUG, $"{nameof(ConnectionManager)}->{nameof(StopConnecting)}: Stop connecting");
            IsConnecting = false;
            ConnectingStopped?.Invoke(this, null);
        }

        /// <summary>
        /// Logs at DEBUG on every check; it is called between almost every step of the connect
        /// chain.
        /// </summary>
        private bool ConnectionStopped()
        {
            Logger.Write(Level.DEBUG, $"{nameof(ConnectionManager)}->{nameof(ConnectionStopped)}: {BluetoothConnection.IsConnectionCancelled}");
            return BluetoothConnection.IsConnectionCancelled;
        }

        #region manage Events


        /// <summary>
        /// The PIN handlers are attached together with the connect handlers, so PIN prompts reach
        /// subscribers only after a timer connect has started.
        /// </summary>
        private void AddTimerConnectEvents()
        {
            BluetoothConnection.TimerConnected += OnTimerConnected;
            BluetoothConnection.TimerDisconnected += OnTimerDisconnected;
            BluetoothConnection.TimerConnectionFailed += OnTimerConnectionFailed;
            BluetoothConnection.PinFailed += OnPinFailed;
            BluetoothConnection.PinRequired += OnPinRequired;
            BluetoothConnection.PinSuccessful += OnPinSuccessful;
        }

        /// <summary>
        /// CleanUp passes true to keep TimerDisconnected attached until its disconnects are done.
        /// </summary>
        private void RemoveTimerConnectEvents(bool keepDisconnectEvent = false)
        {
            BluetoothConnection.TimerConnected -= OnTimerConnected;
            if (!keepDisconnectEvent)
            {
                RemoveTimerDisconnectEvents();
            }
            BluetoothConnection.TimerConnectionFailed -= OnTimerConnectionFailed;
            BluetoothConnection.PinFailed -= OnPinFailed;
            BluetoothConnection.PinRequired -= OnPinRequired;
            BluetoothConnection.PinSuccessful -= OnPinSuccessful;
        }

        private void RemoveTimerDisconnectEvents()
        {
            BluetoothConnection.TimerDisconnected -= OnTimerDisconnected;
        }

        /// <summary>
        /// The extension handlers attached here include the disconnect handler, which the remove
        /// methods keep when keepDisconnectEvent is true.
        /// </summary>
        private void AddExtensionConnectEvents()
        {
            BluetoothConnection.ExtensionConnected += OnExtensionConnected;
            BluetoothConnection.ExtensionDisconnected += OnExtensionDisconnected;
            BluetoothConnection.ExtensionConnectionFailed += OnExtensionConnectionFailed;
        }

        private void RemoveExtensionConnectEvents(bool keepDisconnectEvent = false)
        {
            BluetoothConnection.ExtensionConnected -= OnExtensionConnected;
            if (!keepDisconnectEvent)
            {
                RemoveExtensionDisconnectEvents();
            }
            BluetoothConnection.ExtensionConnectionFailed -= OnExtensionConnectionFailed;
        }

        private void RemoveExtensionDisconnectEvents()
        {
            BluetoothConnection.ExtensionDisconnected -= OnExtensionDisconnected;
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Completes _taskConnecting before the cancel check, so CleanUp's wait ends even when the
        /// rest is skipped. In normal mode it reads name, type, serial and channels, then the
        /// extensions for B20 timers, then syncs time. In bootloader mode it reads only the raw
        /// type id. It raises TimerConnected at the end, including when the extension queue goes on
        /// to run.
        /// </summary>
        private async void OnTimerConnected(object sender, DeviceConnectionEventArgs e)
        {
            _taskConnecting?.TrySetResult(true);
            Logger.Write(Level.DEBUG, $"{nameof(ConnectionManager)}->{nameof(OnTimerConnected)}: {e.BluetoothAddress} | {e.TimerName}");

            if (ConnectionStopped())
            {
                return;
            }

            ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.INFO, Timer.Name, new[] { "connected" }));

            var readExtensions = false;

            // Name, type, serial and channel reads need the running firmware; in bootloader mode
            // only the raw type id is read below.
            if (!IsTimerInBootloader)
            {
                Timer.UseNewPinHandling = e.NewPinHandling;
                var name = await BluetoothConnection.ReadTimerName(e.Id);

                // Set name
                Timer.BluetoothName = WelnodexCharacterHelper.RemoveInvalidWelnodexChars(name);

                // A rotation count of 0 in the event args leaves the stored value unchanged.
                if (e.RotationCount != 0)
                {
                    Timer.RotationCount = e.RotationCount;
                }

                // Set timer type
                await ReadTimerType(Timer);

                // Set serial number
                Timer.SerialNumber = await BluetoothConnection.ReadSerialNumber(e.Id);

                // The last four characters of the serial, for example "A1B2C3D4" gives "C3D4"; an
                // empty or null serial gives "".
                var idDistinguisher = string.IsNullOrEmpty(Timer.SerialNumber) ? "" : Timer.SerialNumber.Substring(Timer.SerialNumber.Length-4, 4);

                // One of the two default Bluetooth names is replaced by a built name: for a type
                // name "X" and serial ending "0123" the result is the fixed prefix followed by "X
                // 0123". Any other Bluetooth name is used as it is.
                Timer.Name = Timer.BluetoothName == "Unknown Name" || Timer.BluetoothName == "Talento" ?
                    "Talento" + Timer.TimerProperties.TimerTypeName + " " + idDistinguisher :
                    Timer.BluetoothName;

                // Topica timer has talento name, but must be topica
                if (Timer.TimerProperties.OemTimerType == OemTimerType.Topica &&  Timer.Name.Contains(OemTimerType.Tasu.ToString()))
                {
                    // The name is rebuilt with the enum name of the timer's own OEM type when it
                    // contains the other OEM type's enum name.
                    Timer.Name = OemTimerType.Topica.ToString() + Timer.TimerProperties.TimerTypeName + " " + idDistinguisher;
                }

                // Checked again after each slow read, so a cancel during the reads stops the chain
                // before the channel and extension steps.
                if (ConnectionStopped())
                {
                    return;
                }
                // Set timer channels
                await InitTimerChannels();


                // The result of InitTimerChannels is ignored; a channel read error is only logged.
                if (ConnectionStopped())
                {
                    return;
                }
                // Set Timer Extensions if B20
                if (DataHelper.CheckTimerType(Timer, TimerType.B20))
                {
                    // Set timer extensions
                    await ReadTimerExtensions();

                    // Extension reads can be long, especially the iOS match, so cancellation is
                    // checked once more before the list is saved and connected.
                    if (ConnectionStopped())
                    {
                        return;
                    }
                    // The selected timer is saved before the queue starts, so the merged extension
                    // list is stored even if an extension connect fails.
                    if (UseChannelExtensions && Timer.TimerSettings.Extensions != null && Timer.TimerSettings.Extensions.Count > 0)
                    {
                        // Update timer settings
                        DataService.SaveSelectedTimer();

                        // Leaves the end of the connecting state to the extension queue;
                        // ConnectExtensionFroQueue calls StopConnecting when the queue is empty.
                        readExtensions = true;

                        // Connect channel extensions
                        ConnectChannelExtensions();
                    }
                }

                // Sync time
                if (Timer.TimerSettings.TimeSync)
                {
                    // ConnectChannelExtensions does not wait for the extension links, so this time
                    // sync can run while the first extension is still connecting.
                    await BluetoothConnection.SynchronizeTime(e.Id);
                }
            }
            else
            {
                // Read timer type
                int timerId = await FWUpdateTimerType(Timer);
                // Tests the high four bits of the id: 0x63 >> 4 is 6, which marks the timer as
                // CE2; 0x51 >> 4 is 5, so the OEM type is looked up from the full id.
                if (timerId >> 4 == 6)
                {
                    // (0x60) Basis10 Chip220
                    Timer.IsCE2 = true;
                }
                else
                {
                    Timer.TimerProperties.OemTimerType = DataService.GetOemTypeFromId(timerId);
                }

            }

            // Without extensions to connect, the connecting state ends here.
            if (!readExtensions)
            {
                StopConnecting();
            }

            TimerConnected?.Invoke(sender, e);
        }

        /// <summary>
        /// Returns true without reading when the timer is not connected, false on an exception and
        /// false when no timer is selected. The caller does not read the result.
        /// </summary>
        private async Task<bool> InitTimerChannels()
        {
            if (Timer == null)
            {
                Logger.Write(Level.ERROR, $"{nameof(ConnectionManager)}->{nameof(InitTimerChannels)}: timer must not be null");
                return false;
            }

            try
            {
                if (IsTimerConnected)
                {
                    Logger.Write(Level.DEBUG, $"{nameof(ConnectionManager)}->{nameof(InitTimerChannels)}: initializing channels of connected device");

                    ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.INFO, Timer.Name, new[] { "readChannels" }));
                    // This manager is passed along with the timer id; the channel list is null
                    // when TimerSettings is null.
                    await DataHelper.UpdateChannelsData(this, Timer.Id, Timer.TimerSettings?.TimerChannels);
                    ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.INFO, null, new[] { "successful" }));

                    // Raised with the Timer as sender and 0 as the last argument.
                    TimerChannelsInitialized?.Invoke(Timer, new DeviceConnectionEventArgs(Timer.Name, Timer.BluetoothAddress,
                        0));
                };

                return true;
            }
            catch (Exception e)
            {
                Logger.Write(Level.ERROR, $"{nameof(ConnectionManager)}->{nameof(InitTimerChannels)}: {e}");
                return false;
            }
            finally
            {
                Logger.Write(Level.DEBUG, "InitTimerChannels end");
            }
        }

        /// <summary>
        /// A disconnect while IsConnecting is treated as a failed connect, which can route on to
        /// the extension path; in that case _tsc is not completed and no TimerDisconnected is
        /// raised.
        /// </summary>
        private void OnTimerDisconnected(object sender, DeviceDisconnectedEventArgs e)
        {
            if(IsConnecting)
            {
                OnTimerConnectionFailed(sender, new DeviceConnectionEventArgs(e.DeviceName, e.Address, 0));
                return;
            }

            Logger.Write(Level.DEBUG, $"{nameof(ConnectionManager)}->{nameof(OnTimerDisconnected)}: {e.Address} | {e.DeviceName}");
            _tsc?.TrySetResult(true);
            StopConnecting();
            // Forwards a new args object with the same name and address.
            TimerDisconnected?.Invoke(sender, new DeviceDisconnectedEventArgs(e.DeviceName, e.Address));
        }

        /// <summary>
        /// Completes _taskConnecting before the cancel check. A cancelled run ends silently, and an
        /// extension attempt goes to OnExtensionConnectionFailed.
        /// </summary>
        private void OnTimerConnectionFailed(object sender, DeviceConnectionEventArgs e)
        {
            _taskConnecting?.TrySetResult(true);

            if(ConnectionStopped())
            {
                return;
            }

            if (_isConnectingExtension)
            {
                OnExtensionConnectionFailed(sender, e);
                return;
            }

            Logger.Write(Level.ERROR, $"{nameof(ConnectionManager)}->{nameof(OnTimerConnectionFailed)}: {e.BluetoothAddress} | {e.TimerName}");
            ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.ERROR, e.TimerName, new[] { "connectionFailed" }));
            StopConnecting();
            // Marking the timer offline makes the next Connect scan and wait again before it
            // requests a link.
            Timer.OnlineState = false;
            TimerConnectionFailed?.Invoke(sender, e);
        }

        /// <summary>
        /// The extension is found in the stored list by Bluetooth address; when none matches, its
        /// name and type are not updated, but the event and the queue still go on.
        /// </summary>
        private async void OnExtensionConnected(object sender, DeviceConnectionEventArgs e)
        {
            if (ConnectionStopped())
            {
                return;
            }
            Logger.Write(Level.DEBUG, $"{nameof(ConnectionManager)}->{nameof(OnExtensionConnected)}: {e.BluetoothAddress} | {e.TimerName}");
            ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.INFO, e.TimerName, new[] { "connected" }));

            var extension = Timer.TimerSettings.Extensions.FirstOrDefault(x => x.BluetoothAddress.Equals(e.BluetoothAddress));

            if (extension != null)
            {
                extension.BluetoothName = e.TimerName;
                // Reads the device info and runs the firmware check before the next extension is
                // requested.
                await ReadExtensionType(extension);
            }

            ExtensionConnected?.Invoke(sender, e);
            // Starts the next queued extension, or ends the run when the queue is empty.
            ConnectExtensionFroQueue(e);
        }

        /// <summary>
        /// Unlike OnTimerDisconnected, IsConnecting is not checked and the queue is not advanced.
        /// </summary>
        private void OnExtensionDisconnected(object sender, DeviceDisconnectedEventArgs e)
        {
            Logger.Write(Level.DEBUG, $"{nameof(ConnectionManager)}->{nameof(OnExtensionDisconnected)}: {e.Address} | {e.DeviceName}");
            _tsc?.TrySetResult(true);
            ExtensionDisconnected?.Invoke(sender, new DeviceDisconnectedEventArgs(e.DeviceName, e.Address));
        }

        /// <summary>
        /// Advancing the queue after a failure lets the remaining extensions still be tried.
        /// </summary>
        private void OnExtensionConnectionFailed(object sender, DeviceConnectionEventArgs e)
        {
            _taskConnecting?.TrySetResult(true);

            if (ConnectionStopped())
            {
                return;
            }
            Logger.Write(Level.ERROR, $"{nameof(ConnectionManager)}->{nameof(OnExtensionConnectionFailed)}: {e.BluetoothAddress} | {e.TimerName}");
            ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.ERROR, e.TimerName, new[] { "connectionFailed" }));
            ExtensionConnectionFailed?.Invoke(sender, e);
            ConnectExtensionFroQueue(e);
        }

        #region Pin handling

        /// <summary>
        /// PIN events are dropped once the run is cancelled.
        /// </summary>
        private void OnPinFailed(object sender, DeviceConnectionEventArgs e)
        {
            if (ConnectionStopped())
            {
                return;
            }
            Logger.Write(Level.ERROR, $"{nameof(ConnectionManager)}->{nameof(OnPinFailed)}: {e.BluetoothAddress} | {e.TimerName}");
            PinFailed?.Invoke(sender, e);
        }

        /// <summary>
        /// IsPinProtected and UseNewPinHandling are set before forwarding, so subscribers see the
        /// updated flags.
        /// </summary>
        private void OnPinRequired(object sender, DeviceConnectionEventArgs e)
        {
            if (ConnectionStopped())
            {
                return;
            }
            Timer.IsPinProtected = true;
            Timer.UseNewPinHandling = e.NewPinHandling;
            Logger.Write(Level.DEBUG, $"{nameof(ConnectionManager)}->{nameof(OnPinRequired)}: {e.BluetoothAddress} | {e.TimerName} | {e.Message}");
            PinRequired?.Invoke(sender, e);
        }

        private void OnPinSuccessful(object sender, DeviceConnectionEventArgs e)
        {
            if (ConnectionStopped())
            {
                return;
            }
            Logger.Write(Level.DEBUG, $"{nameof(ConnectionManager)}->{nameof(OnPinSuccessful)}: {e.BluetoothAddress} | {e.TimerName}");
            PinSuccessful?.Invoke(sender, e);
        }

        #endregion
        #endregion


        /// <summary>
        /// Returns the raw type id read in bootloader mode; OnTimerConnected decodes its high four
        /// bits.
        /// </summary>
        public async Task<int> FWUpdateTimerType(ITalentoDevice device)
        {
            var result = await BluetoothConnection.FWUpdateReadTimerType(device.Id);
            return result;
        }

        /// <summary>
        /// Handlers are attached to the instance current at the time; after this property is
        /// replaced, they stay on the old instance.
        /// </summary>
        public ITimerConnectionNew BluetoothConnection { get; set; }

        public ILanConnection LanConnection { get; set; }
        public IAwsConnection AwsConnection { get; set; }

        #region Lan Autoscan

        /// <summary>
        /// Runs one check that includes AWS and waits for it, then starts a LAN-only check through
        /// PeriodicTask with an interval argument of 30000. Call StopLanAutoScan before starting
        /// again, since the earlier token source is replaced here without being cancelled.
        /// </summary>
        public async void StartLanAutoScan()
        {
            _periodicTaskCancellation = new CancellationTokenSource();
            await CheckOnlineState(true);
            PeriodicTask.Run(async () =>
            {
                await CheckOnlineState(false);
            }, 30000, _periodicTaskCancellation.Token);
        }

        public void StopLanAutoScan()
        {
            _periodicTaskCancellation?.Cancel();
        }

        /// <summary>
        /// Sends the program to each timer in the group through its gateway: LAN first when the
        /// gateway is LAN-online, then AWS when it is AWS-online, otherwise it reports the gateway
        /// as offline. With two timers that both succeed, the counts reported are 0 for
        /// "transferstarted", 0 and 1 for the first timer's "sendProgram" and "successful", then 1
        /// and 2 for the second timer's.
        /// </summary>
        public async void SendProgramToGroup(IGroup group, ITimerProgram program)
        {
            var transmissionCount = 0;
            TransmissionStatus?.Invoke(this, new TransmissionEventArgs(null, null, "transferstarted", true, true, transmissionCount));
            foreach (var timerId in group.TimerList)
            {
                var lanGateway = DataService.GetLanGatewayByTimerId(timerId);
                var timer = DataService.GetTimerById(timerId);
                TransmissionStatus?.Invoke(this, new TransmissionEventArgs(timer.Name, lanGateway.Name, "sendProgram", true, true, transmissionCount));
                try
                {
                    ConnectionResult connectionResult;
                    // The count goes up once per timer before its send, and once more for an
                    // offline gateway.
                    transmissionCount++;
                    connectionResult = null;
                    if (lanGateway.LanOnlineState)
                    {
                        // The stored gateway pin is used, and the temporary pin when no pin is
                        // stored.
                        var pin = string.IsNullOrEmpty(lanGateway.Pin) ? lanGateway.TemporaryPin : lanGateway.Pin;
                        connectionResult = await LanConnection.SendProgram(lanGateway, pin, timer.SystemCount.ToString(), program);
                    }
                    else if (lanGateway.AwsOnlineState)
                    {
                        connectionResult = await AwsConnection.SendProgram(lanGateway.LanGatewayId.ToString(), timer.SystemCount, program);
                    }
                    else
                    {
                        connectionResult = new ConnectionResult(false);
                        transmissionCount++;
                        TransmissionStatus?.Invoke(this, new TransmissionEventArgs(timer.Name, lanGateway.Name, "lanGatewayOffline", true, false, transmissionCount));
                    }

                    if (connectionResult.Successful)
                    {
                        // The timer gets a copy of the program made with Clone(-1), not the shared
                        // object, and is saved.
                        timer.TimerProgram = program.Clone(-1);
                        DataService.SaveTimer(timer);
                        TransmissionStatus?.Invoke(this, new TransmissionEventArgs(timer.Name, lanGateway.Name, "successful", true, true, transmissionCount));
                    }
                    else
                    {
                        // A message containing "Forbidden" is reported as "pinFailed"; any other
                        // failure passes its message on.
                        if (connectionResult.Message.Contains("Forbidden"))
                        {
                            TransmissionStatus?.Invoke(this, new TransmissionEventArgs(timer.Name, lanGateway.Name, "pinFailed", true, false, transmissionCount));
                        }
                        else
                        {
                            TransmissionStatus?.Invoke(this, new TransmissionEventArgs(timer.Name, lanGateway.Name, connectionResult.Message, false, false, transmissionCount));
                        }
                    }

                }
                catch (Exception e)
                {
                    Logger.Write(Level.ERROR, $"{nameof(LanConnection)}->{nameof(SendProgramToGroup)}:[{lanGateway.NetConfig.GetAddress()}] {e}");
                    TransmissionStatus?.Invoke(this, new TransmissionEventArgs(timer.Name, lanGateway.Name, e.Message, false, false, transmissionCount));
                }
            }
        }

        /// <summary>
        /// Starts a ping/status check for each gateway with an address and runs them together; the
        /// AWS scan adds its gateway tasks to the same list. After all tasks finish, the gateway
        /// list is refreshed once.
        /// </summary>
        private async Task CheckOnlineState(bool withAWS)
        {
            var tasks = new List<Task>();

            // Check LAN devices
            try
            {
                // The try covers only the LAN loop; an exception there skips the remaining
                // gateways, but tasks already added are still awaited below.
                var lanGateways = DataService.LanGateways;
                foreach (var lanGateway in lanGateways)
                {
                    if(withAWS)
                    {
                        // AWS online flags are cleared before the scan, so a gateway the scan no
                        // longer reports stays AWS-offline.
                        lanGateway.AwsOnlineState = false;
                    }

                    if (lanGateway.NetConfig != null && !string.IsNullOrEmpty(lanGateway.NetConfig.GetAddress()))
                    {
                        tasks.Add(SetOnlineStateLan(lanGateway));
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write(Level.ERROR, $"{nameof(ConnectionManager)}->{nameof(CheckOnlineState)}: {e}");
            }

            // Check Aws devices
            if(withAWS && ApplicationContext.Instance.Settings.IsAwsAllowed && !string.IsNullOrEmpty(ApplicationContext.Instance.Settings.Username) && !string.IsNullOrEmpty(ApplicationContext.Instance.Settings.Password) && AwsConnection.CheckInternetConnection())
            {
                // Runs only when AWS is allowed in the settings, username and password are
                // non-empty and the internet check passes.
                var response = await AwsConnection.ScanAwsForThings();
                if (response.Successful)
                {
                    var jsonThings = response.Result as List<string>;
                    foreach (var thing in jsonThings)
                    {
                        tasks.Add(AwsConnection.AddThingAsLanGateway(Guid.Parse(thing)));
                    }
                }
                else
                {
                    Logger.Write(Level.ERROR, $"{nameof(ConnectionManager)}->{nameof(CheckOnlineState)}: {response.Message}");
                }
            }

            // Waits for LAN checks and AWS additions alike before the list update.
            await Task.WhenAll(tasks);
            DataService.UpdateLanGatewayList();
        }

        /// <summary>
        /// Marks the gateway LAN-online only when both the ping and the status request succeed,
        /// each with up to 5 retries 1 s apart. It applies the status and then saves the gateway in
        /// each case.
        /// </summary>
        private async Task SetOnlineStateLan(ILanGateway lanGateway)
        {
            Logger.Write(Level.INFO, $"{nameof(ConnectionManager)}->{nameof(SetOnlineStateLan)}: LAN Ping NOW");
            var result = await LanConnection.PingDevice(lanGateway.NetConfig.GetAddress());
            if (!result)
            {
                // Up to five retries after the first ping, so at most 6 pings and about 5 s of
                // delay.
                for (var i = 0; i < 5; i++)
                {
                    await Task.Delay(1000);
                    result = await LanConnection.PingDevice(lanGateway.NetConfig.GetAddress());
                    if (result)
                    {
                        // Setting i to 5 ends the loop after the increment, which works like a
                        // break.
                        i = 5;
                    }
                }
            }
            // Logs the state stored before this check, not the ping result just read.
            Logger.Write(Level.INFO, $"{nameof(ConnectionManager)}->{nameof(SetOnlineStateLan)}: LAN Ping {lanGateway.NetConfig.GetAddress()}: {lanGateway.LanOnlineState}");
            if (result)
            {
                var response = await LanConnection.ReceiveStatus(lanGateway.NetConfig.GetAddress(), lanGateway.NetConfig.Port);

                if (!response.Successful)
                {
                    // Same retry scheme as the ping: up to 6 status requests.
                    for (var i = 0; i < 5; i++)
                    {
                        await Task.Delay(1000);
                        response = await LanConnection.ReceiveStatus(lanGateway.NetConfig.GetAddress(), lanGateway.NetConfig.Port);

                        if (response.Successful)
                        {
                            i = 5;
                        }
                    }
                }
                if (response.Successful)
                {
                    lanGateway.LanOnlineState = true;
                    var lanGatewayStatus = response.Result as ILanGatewayStatus;
                    // When the gateway reports more systems than the stored settings list as
                    // connected timers, the full settings are fetched with the stored pin before
                    // the status is applied. If that fetch fails, the status is not applied, but
                    // the gateway stays LAN-online.
                    if (lanGatewayStatus.Systems.Count > lanGateway.LanGatewaySettings.ConnectedTimers.Count)
                    {
                        var lanResponse = await LanConnection.ReceiveSettings(lanGateway.NetConfig.GetAddress(), lanGateway.NetConfig.Port, lanGateway.NetConfig.MacAddress, lanGateway.Pin);
                        if (lanResponse.Successful)
                        {
                            lanGateway.OverrideSettings(lanResponse.Result as ILanGateway);
                            lanGateway.ApplyStatus(lanGatewayStatus);
                        }
                    }
                    else
                    {
                        lanGateway.ApplyStatus(lanGatewayStatus);
                    }
                }
                else
                {
                    lanGateway.LanOnlineState = false;
                }
            }
            else
            {
                lanGateway.LanOnlineState = false;
            }
            // The gateway is saved whether it ended online or offline.
            DataService.SaveLanGateway(lanGateway);
        }

        #endregion

    }
}
