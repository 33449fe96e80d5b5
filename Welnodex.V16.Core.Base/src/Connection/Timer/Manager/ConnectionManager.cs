/*
 * Coordinates the selected timer's Bluetooth link, its channel extensions, PIN handling, settings
 * and program transfers, and the online checks of LAN and cloud gateways, turning events from the
 * injected connection services into its own events. A connect request runs from Connect through
 * ConnectTimerAndExtensions, which scans and waits for the timer to come online, into
 * ConnectToTimer. OnTimerConnected then reads the timer's name, type, serial number and channels
 * and, for S25 timers, its extensions, which are connected one at a time from a queue. Handlers
 * are attached just before each Bluetooth operation and detached when it completes or fails, and
 * each Add is preceded by its Remove so no handler is attached twice. InProgress guards transfers,
 * IsConnecting guards connects, and the Bluetooth service's cancellation flag is checked between
 * the awaited steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Welnodex.V16.Core.Base;
using Welnodex.V16.Core.Base.Helper;
using Welnodex.V16.Core.Base.Helpers;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils.Connection;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
using Welnodex.V16.Core.Interfaces.Utils.Logging;

namespace Welnodex.V16.Core.Base.Connection.Timer.Manager
{
    /// <summary>
    /// Its state lives in the flags below, the extension queue and the TaskCompletionSource fields,
    /// which CleanUp waits on before it disconnects.
    /// </summary>
    public class ConnectionManager : IConnectionManager
    {
        #region fields

        public bool ConnectionStateChanged;
        /// <summary>
        /// Backing field for InProgress; it is true while a settings/program receive or a send is
        /// running, and both transfer entry points return early while it is set.
        /// </summary>
        private bool _inProgress;
        /// <summary>
        /// Created by StartLanAutoScan and cancelled by StopLanAutoScan to end the periodic
        /// 30-second online check.
        /// </summary>
        private System.Threading.CancellationTokenSource _periodicTaskCancellation;
        /// <summary>
        /// Set false by ConnectToTimer and true by ConnectToExtension; both use the same
        /// ConnectToDevice call, so OnTimerConnectionFailed reads this flag to route a failure that
        /// arrives during an extension connect to OnExtensionConnectionFailed.
        /// </summary>
        private bool _isConnectingExtension;

        #endregion

        #region properties

        /// <summary>
        /// Supplies the selected timer and LAN gateway; Timer and LanGateway read through it on
        /// every access, so they follow any change of selection.
        /// </summary>
        private IDataService DataService { get; }
        public ITimerConnection BluetoothConnection { get; set; }
        public ILanConnection LanConnection { get; set; }
        public IAwsConnection AwsConnection { get; set; }
        /// <summary>
        /// Re-read on each access, so code after an await may see a different timer than code
        /// before it if the selection changed in between.
        /// </summary>
        public ITimer Timer => DataService.SelectedTimer;
        public ILanGateway LanGateway => DataService.SelectedLanGateway;
        /// <summary>
        /// False when no timer is selected.
        /// </summary>
        public bool IsTimerOnline => Timer?.OnlineState ?? false;

        /// <summary>
        /// Casts the selected timer to ITalentoDevice to get its Bluetooth address and asks the
        /// Bluetooth service whether that address is connected.
        /// </summary>
        public bool IsTimerConnected => IsDeviceConnected(((ITalentoDevice) Timer)?.BluetoothAddress);

        public bool IsDeviceConnected(string bluetoothAddress)
        {
            // False when no Bluetooth connection service is set.
            return BluetoothConnection?.IsConnectedToDevice(bluetoothAddress) ?? false;
        }

        /// <summary>
        /// The setter stores the value only when it differs and raises no event; listeners follow
        /// transfers through StartProgress and StopProgress instead.
        /// </summary>
        public bool InProgress
        {
            get => _inProgress;
            set
            {
                if (_inProgress != value)
                {
                    _inProgress = value;
                }
            }
        }

        /// <summary>
        /// Set true by ConnectTimerAndExtensions and cleared by StopConnecting; Connect refuses to
        /// start while it is true, and OnTimerDisconnected treats a disconnect during this window
        /// as a failed connect.
        /// </summary>
        public bool IsConnecting { get; set; }
        /// <summary>
        /// When true, OnTimerConnected goes on to connect an S25 timer's channel extensions after
        /// reading them; otherwise the read list is only stored in the settings.
        /// </summary>
        public bool UseChannelExtensions { get; set; }

        #endregion

        #region Events

        /// <summary>
        /// Raised with null event args: ConnectingStarted at the start of
        /// ConnectTimerAndExtensions, ConnectingStopped from every StopConnecting call.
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
        /// Carries a level, a device name and an array of text keys such as "isConnecting",
        /// "connected" or "connectionFailed".
        /// </summary>
        public event EventHandler<ConnectionStatusEventArgs> ConnectionStatus;
        /// <summary>
        /// StartProgress and StopProgress bracket each transfer; StopProgress carries
        /// "transferCompleted" on success and an empty string on error or on StopTransmission.
        /// </summary>
        public event EventHandler<string> StartProgress;
        public event EventHandler<ProgressEventArgs> ReceiveProgress;
        public event EventHandler<ProgressEventArgs> SendProgress;
        public event EventHandler<string> StopProgress;
        public event EventHandler<TimerSettingsReceivedEventArgs> TimerSettingsReceived;
        public event EventHandler<TimerProgramReceivedEventArgs> TimerProgramReceived;
        public event EventHandler<DeviceConnectionEventArgs> TimerChannelsInitialized;
        public event EventHandler<DeviceConnectionEventArgs> ExtensionChannelsInitialized;
        public event EventHandler<FirmwareUpdateAvailableEventArgs> FirmwareUpdateAvailable;

        /// <summary>
        /// Forwarded from the Bluetooth service only while the timer-connect handlers are attached
        /// and the connection has not been cancelled.
        /// </summary>
        public event EventHandler<DeviceConnectionEventArgs> PinRequired;
        public event EventHandler<DeviceConnectionEventArgs> PinFailed;
        public event EventHandler<DeviceConnectionEventArgs> PinSuccessful;
        /// <summary>
        /// Raised by SendProgramToGroup once at the start and then several times for each timer in
        /// the group.
        /// </summary>
        public event EventHandler<TransmissionEventArgs> TransmissionStatus;

        #endregion

        /// <summary>
        /// The extension queue is created once here and reused across connect attempts;
        /// ConnectChannelExtensions fills it and ConnectExtensionFroQueue drains it.
        /// </summary>
        public ConnectionManager(IDataService dataService, ITimerConnection connection, ILanConnection lanConnection,
            IAwsConnection awsConnection)
        {
            DataService = dataService;
            BluetoothConnection = connection;
            LanConnection = lanConnection;
            AwsConnection = awsConnection;
            _extensionsToConnect = new Queue<IChannelExtension>();
        }

        #region private Methods

        /// <summary>
        /// Initializes the channels of the timer and updates the channel objects.
        /// </summary>
        private async Task<bool> InitTimerChannels()
        {
            // Returns false with no selected timer or when the channel update throws; it returns
            // true otherwise, even when the timer is not connected and nothing was read.
            if (Timer == null)
            {
                Logger.Write(Level.Error, "ConnectionManager->InitTimerChannels: timer must not be null");
                return false;
            }

            try
            {
                // Channels can only be read from a connected timer; otherwise the method goes
                // straight to returning true.
                if (IsTimerConnected)
                {
                    Logger.Write(Level.Dev, "ConnectionManager->InitTimerChannels: initializing channels of connected device");

                    ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.Info, Timer.Name, new[] { "readChannels" }, true));

                    // Refreshes the channel objects from the device; when TimerSettings is null,
                    // null is passed as the channel list.
                    await DataHelper.UpdateChannelsData(this, ((ITalentoDevice)Timer).BluetoothAddress,
                        Timer.TimerSettings?.TimerChannels);

                    ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.Info, null, new[] { "successful" }, true));

                    // The sender is the timer object rather than this manager; zero, null and
                    // false fill the remaining connection details.
                    TimerChannelsInitialized?.Invoke(Timer,
                        new DeviceConnectionEventArgs(Timer.Name, ((ITalentoDevice)Timer).BluetoothAddress, 0, null, false));
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(ConnectionManager)}->{nameof(InitTimerChannels)}: {ex}");
                return false;
            }
            finally
            {
                // Runs after both the success path and the exception path.
                Logger.Write(Level.Dev, "InitTimerChannels end");
            }
        }

        /// <summary>
        /// Subscribes to "TimerConnected" and "TimerConnectFailed" events and tries to connect to selected timer.
        /// </summary>
        public async Task<bool> Connect()
        {
            // Nothing starts when a connect is already running, or when the timer is connected and
            // its properties are already known; a connected timer with null TimerProperties goes
            // through the connect again.
            if (IsConnecting)
            {
                return false;
            }

            if (IsTimerConnected && Timer.TimerProperties != null)
            {
                return false;
            }

            // Resets cancellation on the Bluetooth service and drops task sources from earlier
            // attempts before the new attempt creates its own.
            InitConnecting();

            // True only means the connect request was issued; the actual result arrives later
            // through OnTimerConnected or OnTimerConnectionFailed.
            return await ConnectTimerAndExtensions();
        }

        public async Task<bool> Disconnect()
        {
            // Returns false when the timer is not connected; otherwise every Bluetooth link,
            // extensions included, is dropped and the connecting state ends. Nothing is awaited,
            // so the task completes synchronously.
            if (!IsTimerConnected)
            {
                return false;
            }

            DisconnectTimerAndExtensions();

            return true;
        }

        public async Task<bool> DisconnectSingleDevice(string bluetoothAddress)
        {
            // The check is on the selected timer even when the address given belongs to an
            // extension; the disconnect is requested without waiting for the disconnected event.
            if (!IsTimerConnected)
            {
                return false;
            }

            BluetoothConnection.DisconnectDevice(bluetoothAddress);
            StopConnecting();

            return true;
        }

        /// <summary>
        /// async void, so callers cannot await it; the results arrive through
        /// TimerSettingsReceived, TimerProgramReceived and StopProgress. Settings are received
        /// first, and OnTimerSettingsReceived then starts the program receive as a second stage.
        /// </summary>
        public async void ReceiveTimerSettingsAndTimerProgram()
        {
            // A running transfer turns this call into a no-op.
            if (InProgress)
            {
                return;
            }

            if (!IsTimerConnected)
            {
                return;
            }

            if (!await BluetoothConnection.IsConnectionEnabled())
            {
                return;
            }

            // Set before the first await inside try, so a second call made during the receive
            // stops at the InProgress check.
            InProgress = true;
            StartProgress?.Invoke(this, "receiveTimerSettings");

            try
            {
                // Removing before adding leaves exactly one subscription per handler even if an
                // earlier receive left its handlers attached.
                RemoveReceiveTimerSettingsEvents();
                AddReceiveTimerSettingsEvents();
                // The settings arrive later through the TimerSettingsReceived event; InProgress
                // stays true until the program has also been received or an error occurs.
                await BluetoothConnection.ReceiveTimerSettings(Timer);
            }
            catch (Exception e)
            {
                // On error the handlers are detached and InProgress is cleared, so a later call
                // can start a new receive.
                Logger.Write(Level.Error,
                    $"{nameof(ConnectionManager)}->{nameof(ReceiveTimerSettingsAndTimerProgram)}: Error on receiving timer settings and program: {e}");
                ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.Error,
                    Timer.Name, new[] { "settingsReceiveError" }, true));

                RemoveReceiveTimerSettingsEvents();
                InProgress = false;

                StopProgress?.Invoke(this, string.Empty);
            }
        }

        /// <summary>
        /// Second stage of the receive chain, started only from
        /// OnTimerSettingsReceivedSuccessfully; it does not check InProgress because the first
        /// stage has already set it.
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

            // StartProgress is raised again with a new key so listeners can show the program stage
            // separately from the settings stage.
            InProgress = true;
            StartProgress?.Invoke(this, "receiveProgram");

            try
            {
                RemoveReceiveTimerProgramEvents();
                AddReceiveTimerProgramEvents();
                // The program arrives later through OnTimerProgramReceived, which detaches the
                // handlers and ends the transfer.
                await BluetoothConnection.ReceiveTimerProgram(((ITalentoDevice)Timer).BluetoothAddress);
            }
            catch (Exception e)
            {
                Logger.Write(Level.Error, $"{nameof(ConnectionManager)}->{nameof(HandleReceiveTimerProgram)}: Error on receiving timer program: {e}");
                ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.Error,
                    Timer.Name, new[] { "programReceiveError" }, true));

                RemoveReceiveTimerProgramEvents();
                InProgress = false;

                StopProgress?.Invoke(this, string.Empty);
            }
        }

        /// <summary>
        /// Sends settings and program together; there is no completion event, so
        /// OnSendTimerDataProgress ends the transfer once the written command count reaches the
        /// total.
        /// </summary>
        public async void SendTimerSettingsAndTimerProgram()
        {
            if (InProgress)
            {
                return;
            }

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

                // With time sync enabled, the device clock is set before the data is written.
                if (Timer.TimerSettings.TimeSync)
                {
                    await BluetoothConnection.SynchronizeTime(((ITalentoDevice)Timer).BluetoothAddress);
                }

                // Timer and DataService.SelectedTimer are the same object here. A false result is
                // handled the same way as an exception: handlers detached, InProgress cleared and
                // an empty StopProgress raised.
                if (!await BluetoothConnection.SendTimerData(((ITalentoDevice)Timer).BluetoothAddress, Timer,
                    DataService.SelectedTimer.TimerProgram))
                {
                    Logger.Write(Level.Error,
                        $"{nameof(ConnectionManager)}->{nameof(SendTimerSettingsAndTimerProgram)}: Error on sending program");
                    ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.Error,
                        Timer.Name, new[] { "sendingError" }, true));

                    RemoveSendTimerDataEvents();
                    InProgress = false;

                    StopProgress?.Invoke(this, string.Empty);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error,
                    $"{nameof(ConnectionManager)}->{nameof(SendTimerSettingsAndTimerProgram)}: {ex}");
                ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.Error,
                    Timer.Name, new[] { "sendingError" }, true));

                RemoveSendTimerDataEvents();
                InProgress = false;

                StopProgress?.Invoke(this, string.Empty);
            }
        }

        /// <summary>
        /// Detaches every transfer handler whichever transfer is running and clears InProgress; the
        /// only call on the Bluetooth service is removing handlers.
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
        /// Detaches the settings handlers before forwarding the event, then chains into the program
        /// receive; InProgress stays true across both stages.
        /// </summary>
        private void OnTimerSettingsReceived(object sender, TimerSettingsReceivedEventArgs e)
        {
            RemoveReceiveTimerSettingsEvents();
            TimerSettingsReceived?.Invoke(sender, e);
            OnTimerSettingsReceivedSuccessfully();
        }

        /// <summary>
        /// Stores the transfer time as DateTime ticks (100-nanosecond units) before forwarding the
        /// program, then ends the transfer with "transferCompleted".
        /// </summary>
        private void OnTimerProgramReceived(object sender, TimerProgramReceivedEventArgs e)
        {
            RemoveReceiveTimerProgramEvents();
            Timer.LastTransmitted = DateTime.Now.Ticks;

            TimerProgramReceived?.Invoke(sender, e);
            InProgress = false;
            StopProgress?.Invoke(this, "transferCompleted");
        }

        private void OnTimerSettingsReceivedSuccessfully()
        {
            HandleReceiveTimerProgram();
        }

        private void OnReceiveProgress(object sender, ProgressEventArgs e)
        {
            ReceiveProgress?.Invoke(sender, e);
        }

        /// <summary>
        /// Every progress step refreshes LastTransmitted. Example: with TotalWriteCommandCount 40,
        /// the event carrying WrittenCommandsCount 40 detaches the handler, clears InProgress and
        /// raises StopProgress.
        /// </summary>
        private void OnSendTimerDataProgress(object sender, ProgressEventArgs args)
        {
            Timer.LastTransmitted = DateTime.Now.Ticks;
            SendProgress?.Invoke(sender, args);

            // Using >= also ends the transfer when the count overshoots or the total is zero.
            if (args.WrittenCommandsCount >= args.TotalWriteCommandCount)
            {
                RemoveSendTimerDataEvents();
                InProgress = false;
                StopProgress?.Invoke(this, "transferCompleted");
            }
        }

        /// <summary>
        /// ReadProgress is attached here and again by AddReceiveTimerProgramEvents;
        /// OnTimerSettingsReceived removes the settings handlers before the program ones are added,
        /// so in the normal chain only one OnReceiveProgress is attached.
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

        /// <summary>
        /// Only write progress is subscribed for sending; completion is inferred from the counts in
        /// the progress events.
        /// </summary>
        private void AddSendTimerDataEvents()
        {
            BluetoothConnection.WriteProgress += OnSendTimerDataProgress;
        }

        private void RemoveSendTimerDataEvents()
        {
            BluetoothConnection.WriteProgress -= OnSendTimerDataProgress;
        }

        /// <summary>
        /// Subscribes to connecting events and delegates the connection process to the bluetooth connection service
        /// </summary>
        protected async Task ConnectToTimer()
        {
            // An exception from the connect call is reported as "connectionFailed" and ends the
            // connecting state; otherwise the outcome arrives through OnTimerConnected,
            // OnTimerConnectionFailed or the PIN events.
            try
            {
                RemoveTimerConnectEvents();
                AddTimerConnectEvents();

                // Marks connection failures raised from now on as belonging to the timer rather
                // than an extension.
                _isConnectingExtension = false;

                ConnectionStatus?.Invoke(this,
                    new ConnectionStatusEventArgs(Level.Info, Timer.Name, new[] { "isConnecting" }, true));

                // Completed by OnTimerConnected or a connection-failed handler; CleanUp waits on
                // it for up to 5 seconds.
                _taskConnecting = new TaskCompletionSource<bool>();

                await BluetoothConnection.ConnectToDevice(((ITalentoDevice)Timer).BluetoothAddress);
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(ConnectionManager)}->{nameof(ConnectToTimer)}: {ex}");
                RemoveTimerConnectEvents();
                StopConnecting();
                ConnectionStatus?.Invoke(this,
                    new ConnectionStatusEventArgs(Level.Error, Timer.Name, new[] { "connectionFailed" }, true));
            }
        }

        /// <summary>
        /// async void so the queue can start it without awaiting; extensions are connected one at a
        /// time, the next one being dequeued from OnExtensionConnected or
        /// OnExtensionConnectionFailed.
        /// </summary>
        protected async void ConnectToExtension(IExtension extension)
        {
            // After cancellation the method returns without dequeuing, so the remaining queue
            // entries are not connected in this attempt.
            if (ConnectionStopped())
            {
                return;
            }

            try
            {
                RemoveExtensionConnectEvents();
                AddExtensionConnectEvents();

                _isConnectingExtension = true;

                ConnectionStatus?.Invoke(this,
                    new ConnectionStatusEventArgs(Level.Info, null, new[] { "channelExtension", "-", "isConnecting" }, true));

                Logger.Write(Level.Info, $"ConnectionManager->ConnectToExtension: connect to {extension.BluetoothAddress}");

                // A new task source is made for each extension, so CleanUp waits only on the
                // latest attempt.
                _taskConnecting = new TaskCompletionSource<bool>();

                await BluetoothConnection.ConnectToDevice(extension.BluetoothAddress);
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(ConnectionManager)}->{nameof(ConnectToExtension)}: an error occured: {ex.Message}");
                RemoveExtensionConnectEvents();

                ConnectionStatus?.Invoke(this,
                    new ConnectionStatusEventArgs(Level.Error, extension.BluetoothName, new[] { "connectionFailed" }, true));

                // A throw moves on to the next queued extension; the args carry this extension's
                // name and address, so when the queue is empty connecting still stops and
                // ExtensionChannelsInitialized is raised.
                ConnectExtensionFroQueue(new DeviceConnectionEventArgs(extension.BluetoothName, extension.BluetoothAddress, 0, null, false));
            }
        }

        /// <summary>
        /// Sends a connect request to bt service and initiates the process of reading timer values.
        /// </summary>
        private async Task<bool> ConnectTimerAndExtensions()
        {
            // ConnectingStarted is raised before IsConnecting is set and before it is known
            // whether the timer is online.
            ConnectingStarted?.Invoke(this, null);

            IsConnecting = true;

            // A scan starts only when Bluetooth is enabled and the timer is not yet seen online;
            // the wait gives the scan up to 3000 ms to mark the timer online.
            if (await BluetoothConnection.IsConnectionEnabled() && !IsTimerOnline)
            {
                BluetoothConnection.StartBluetoothScan();
                await WaitForOnlineTimer(3000);
            }

            if (ConnectionStopped())
            {
                return false;
            }

            // Covers both a scan that timed out and Bluetooth being disabled while the timer is
            // offline.
            if (!IsTimerOnline)
            {
                ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.Info,
                    Timer.Name, new[] { "offline" }, true));

                StopConnecting();
                return false;
            }

            // Awaited only until the connect request has been issued.
            await ConnectToTimer();

            return true;
        }

        /// <summary>
        /// Polls Timer.OnlineState every stepSize milliseconds; with 3000 and the default 50 it
        /// makes at most 60 delays, about 3 seconds. The caller rechecks IsTimerOnline rather than
        /// using the returned value.
        /// </summary>
        private async Task<bool> WaitForOnlineTimer(int maxWaitingTime, int stepSize = 50)
        {
            int time = 0;

            // Needs a selected timer; time counts the requested delays, so the real elapsed time
            // can be somewhat longer.
            while (!Timer.OnlineState && time < maxWaitingTime)
            {
                await Task.Delay(stepSize);
                time += stepSize;
            }

            return Timer.OnlineState;
        }

        /// <summary>
        /// Drops all Bluetooth links and clears IsConnecting, which also raises ConnectingStopped.
        /// </summary>
        private void DisconnectTimerAndExtensions()
        {
            BluetoothConnection.DisconnectAll();

            StopConnecting();
        }

        /// <summary>
        /// These sources let CleanUp wait for a running phase: extension matching on iOS and a
        /// pending connect request.
        /// </summary>
        private TaskCompletionSource<bool> _taskMatchingExtensions;
        private TaskCompletionSource<bool> _taskConnecting;
        private TaskCompletionSource<bool> _tsc;

        private async Task<bool> DisconnectConnection(string bluetoothAddress)
        {
            try
            {
                _tsc = new TaskCompletionSource<bool>();
                BluetoothConnection.DisconnectDevice(bluetoothAddress);
                await Task.WhenAny(_tsc.Task, Task.Delay(1000));
                return _tsc.Task.Result;
            }
            catch (Exception e)
            {
                Logger.Write(Level.Error, $"ConnectionManager->DisconnectConnection: An error occured: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// The order matters: cancel first so pending steps see ConnectionStopped, detach the
        /// connect and transfer handlers but keep the disconnect ones, wait up to 5 s each for
        /// matching and a pending connect, then disconnect so disconnect events are still
        /// delivered, and drop those handlers last. The waits can add about 10 seconds in total.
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

        private void CleanUpDisconnectEvents()
        {
            RemoveExtensionDisconnectEvents();

            RemoveTimerDisconnectEvents();
        }

        /// <summary>
        /// The Bluetooth PIN calls pass the timer's address and its NativeMac; an empty or null PIN
        /// makes them no-ops.
        /// </summary>
        public void ConfirmBlePin(string pin, bool isPinEncrypted)
        {
            if (!string.IsNullOrEmpty(pin))
            {
                BluetoothConnection.ConfirmPin(((ITalentoDevice)Timer).BluetoothAddress, pin, isPinEncrypted,
                    ((ITalentoDevice)Timer).NativeMac);
            }
        }

        /// <summary>
        /// Only newpin is checked; oldPin is passed on as given, empty or not.
        /// </summary>
        public void ChangeBlePin(string newpin, string oldPin)
        {
            if (!string.IsNullOrEmpty(newpin))
            {
                BluetoothConnection.ChangePin(((ITalentoDevice)Timer).BluetoothAddress, newpin, oldPin,
                    ((ITalentoDevice)Timer).NativeMac);
            }
        }

        public void RemoveBlePin(string pin)
        {
            if (!string.IsNullOrEmpty(pin))
            {
                BluetoothConnection.RemovePin(((ITalentoDevice)Timer).BluetoothAddress, pin,
                    ((ITalentoDevice)Timer).NativeMac);
            }
        }

        /// <summary>
        /// The LAN PIN calls address the selected gateway by its network address and port and
        /// identify it by its BluetoothAddress; an empty pin gives an unsuccessful result without
        /// contacting the gateway.
        /// </summary>
        public async Task<ConnectionResult> SetLanPin(string pin, string systemCount)
        {
            if (string.IsNullOrEmpty(pin))
            {
                return new ConnectionResult(false);
            }

            return await LanConnection.SetPin(LanGateway.NetConfig.GetAddress(), LanGateway.NetConfig.Port,
                ((ITalentoDevice)LanGateway).BluetoothAddress, pin, systemCount);
        }

        /// <summary>
        /// All three strings must be non-empty; otherwise an unsuccessful result is returned
        /// without contacting the gateway.
        /// </summary>
        public async Task<ConnectionResult> ChangeLanPin(string newpin, string oldPin, string systemCount)
        {
            if (!string.IsNullOrEmpty(newpin) && !string.IsNullOrEmpty(oldPin) && !string.IsNullOrEmpty(systemCount))
            {
                return await LanConnection.ChangePin(LanGateway.NetConfig.GetAddress(),
                    LanGateway.NetConfig.Port, ((ITalentoDevice)LanGateway).BluetoothAddress, newpin, oldPin,
                        systemCount);
            }

            return new ConnectionResult(false);
        }

        public async Task<ConnectionResult> RemoveLanPin(string pin, string systemCount)
        {
            if (!string.IsNullOrEmpty(pin) && !string.IsNullOrEmpty(systemCount))
            {
                return await LanConnection.RemovePin(LanGateway.NetConfig.GetAddress(),
                    LanGateway.NetConfig.Port, ((ITalentoDevice)LanGateway).BluetoothAddress, pin,
                    systemCount);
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
                return Timer != null && Timer.IsBootloaderActive;
            }
        }

        /// <summary>
        /// Stores the read type info on the device, updates the selected timer's type through
        /// DataService, reports Timer.TimerProperties.TimerTypeName after that update, then checks
        /// the firmware.
        /// </summary>
        private async Task ReadTimerType(ITalentoDevice device)
        {
            DeviceInfo deviceInfo = await BluetoothConnection.ReadTimerType(device.BluetoothAddress);

            if (device != null)
            {
                device.DeviceInfo = deviceInfo;

                Logger.Write(Level.Dev, $"{nameof(ConnectionManager)}->{nameof(ReadTimerType)}: {device.BluetoothAddress} Name " +
                                         $" {deviceInfo.TimerShortName} Type {deviceInfo.TimerType} Firmware/Release " +
                                         $"{deviceInfo.FirmwareVersion}/{deviceInfo.ReleaseVersion}");

                DataService.SetSelectedTimerType(deviceInfo);

                ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.Info, Timer.Name, new[] { Timer.TimerProperties.TimerTypeName }, false));

                CheckFirmwareVersion(device);
            }
        }

        /// <summary>
        /// Same read as ReadTimerType, but the info is only stored on the extension and used for
        /// the firmware check; the selected timer's type is left unchanged.
        /// </summary>
        private async Task ReadExtensionType(IExtension extension)
        {
            DeviceInfo deviceInfo = await BluetoothConnection.ReadTimerType(extension.BluetoothAddress);

            if (extension != null)
            {
                extension.DeviceInfo = deviceInfo;
                Logger.Write(Level.Dev, $"{nameof(ConnectionManager)}->{nameof(ReadExtensionType)}: {extension.BluetoothAddress} Name {deviceInfo.TimerShortName} Type {deviceInfo.TimerType} Firmware/Release {deviceInfo.FirmwareVersion}/{deviceInfo.ReleaseVersion}");
                CheckFirmwareVersion(extension);
            }
        }

        /// <summary>
        /// Picks a firmware catalogue by device class and returns quietly when it is missing or
        /// lists no versions. Any exception is only logged at Dev level, so a failed check does not
        /// interrupt connecting.
        /// </summary>
        private void CheckFirmwareVersion(ITalentoDevice device)
        {
            try
            {
                FirmwareInfos firmwareInfos;

                // Exact type comparison: only the concrete Timer class takes this branch, and any
                // other device type uses the channel-extension catalogue.
                if (device.GetType() == typeof(global::Welnodex.V16.Core.Base.Timer))
                {
                    // Timer templates and a missing selection skip the check.
                    if (Timer == null || Timer.IsTimerTemplate)
                    {
                        return;
                    }

                    // B10 timers use their own catalogue; other timer types share the general
                    // timer catalogue.
                    firmwareInfos = device.DeviceInfo.TimerType == TimerType.B10
                        ? ApplicationContext.Instance.FirmwareB10
                        : ApplicationContext.Instance.FirmwareTimer;
                }
                else
                {
                    firmwareInfos = ApplicationContext.Instance.FirmwareChannelExtensions;
                }

                if (firmwareInfos == null || firmwareInfos.Versions.Count < 1)
                {
                    return;
                }

                // The same conversion is repeated inside IsFirmwareUpdateNeeded; this copy only
                // feeds the event text.
                int serverFirmwareVersion = Convert.ToInt32(firmwareInfos.ServerFirmwareVersion);

                if (IsFirmwareUpdateNeeded(device.DeviceInfo, firmwareInfos))
                {
                    Logger.Write(Level.Dev, $"ConnectionManager->CheckFirmwareVersion Firmware update needed.");
                    // Both messages carry the selected timer's name, while the
                    // FirmwareUpdateAvailable sender is the checked device itself.
                    ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.Info, Timer.Name , new[] { Timer.TimerProperties.TimerTypeName }, false));
                    FirmwareUpdateAvailable?.Invoke(device, new FirmwareUpdateAvailableEventArgs(Timer.Name, device.DeviceInfo.FirmwareVersion.ToString(), serverFirmwareVersion.ToString()));
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Dev, "ConnectionManager->CheckFirmwareVersion Error: " + ex.Message);
            }
        }

        /// <summary>
        /// True, if the device's firmware is older than the newest one of the firmware infos (which
        /// hold at least one version); the firmware devices of the update views ask the same.
        /// </summary>
        public static bool IsFirmwareUpdateNeeded(DeviceInfo deviceInfo, FirmwareInfos firmwareInfos)
        {
            // The firmware version decides first, and the release version only when the firmware
            // comparison gives no update; zero counts as unknown and never triggers. Example:
            // firmware 12 against server 14 gives true; firmware 14 against 14 with release 3
            // against server release 5 gives true; firmware 0 and release 0 give false.
            bool updateNeeded = false;
            int serverFirmwareVersion = Convert.ToInt32(firmwareInfos.ServerFirmwareVersion);

            if (deviceInfo.FirmwareVersion > 0 &&
                deviceInfo.FirmwareVersion < serverFirmwareVersion)
            {
                updateNeeded = true;
            }
            else if (deviceInfo.ReleaseVersion > 0 &&
                deviceInfo.ReleaseVersion < firmwareInfos.ServerReleaseVersion)
            {
                updateNeeded = true;
            }

            return updateNeeded;
        }

        /// <summary>
        /// Reads the extension list from the timer, reports the count, on iOS tries to match the
        /// extensions to scanned devices, then merges the list into the timer's settings.
        /// </summary>
        private async Task ReadTimerExtensions()
        {
            if (Timer == null)
            {
                Logger.Write(Level.Error, "ConnectionManager->ReadTimerExtensions: timer must not be null");
                return;
            }

            List<IExtension> extensions = await BluetoothConnection.ReadTimerExtensions(((ITalentoDevice)Timer).BluetoothAddress);
            // Exactly one uses the singular key; zero and above one use the plural, e.g. "0" with
            // "channelExtensions".
            if (extensions.Count == 1)
            {
                ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.Info, Timer.Name, new[] { extensions.Count.ToString(), "channelExtension" }, true));
            }
            else
            {
                ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.Info, Timer.Name, new[] { extensions.Count.ToString(), "channelExtensions" }, true));
            }

            if (ConnectionStopped())
            {
                return;
            }

            // Matching runs only on iOS and only when extensions were read; the task source is
            // completed right after matching so CleanUp's wait ends at once.
            if (extensions.Count > 0 && ApplicationContext.Instance.IsPlatformIos())
            {
                _taskMatchingExtensions = new TaskCompletionSource<bool>();

                ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.Info, Timer.Name, new[] { "matchExtensions" }, true));

                bool findExtensions =
                    await BluetoothConnection.TryFindExtensions(extensions);

                _taskMatchingExtensions?.TrySetResult(true);

                // A failed match is reported, but the read extensions are still merged below.
                if (!findExtensions)
                {
                    ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.Error,
                        Timer.Name, new[] { "failedMatching" }, true));
                }
                else if (extensions.Count == 1)
                {
                    ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.Info, Timer.Name,
                        new[] { extensions.Count.ToString(), "channelExtension" }, true));
                }
                else
                {
                    ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.Info, Timer.Name,
                        new[] { extensions.Count.ToString(), "channelExtensions" }, true));
                }
            }

            if (ConnectionStopped())
            {
                return;
            }

            if (Timer.TimerSettings == null)
            {
                Logger.Write(Level.Error, "ConnectionManager->ReadTimerExtensions: Timer.TimerSettings is null");
                return;
            }

            // With no stored extensions the read list replaces the stored one; otherwise they are
            // merged slot by slot.
            if (Timer?.TimerSettings?.Extensions == null || Timer.TimerSettings.Extensions.Count == 0)
            {
                Timer.TimerSettings.Extensions = extensions;
            }
            else
            {
                // Visits offsets 2, 4 and 6. Both present: the stored entry keeps its settings and
                // takes the new address and name. Only read: added. Only stored: removed. Other
                // offsets are left alone. Example: stored {2,4}, read {2,6} gives 2 updated, 6
                // added, 4 removed.
                for (int idx = 2; idx < 7; idx += 2)
                {
                    IChannelExtension timerExtension = GetExtensionByOffset(Timer.TimerSettings.Extensions, idx);
                    IChannelExtension newExtension = GetExtensionByOffset(extensions, idx);

                    if (timerExtension != null && newExtension != null)
                    {
                        timerExtension.BluetoothAddress = newExtension.BluetoothAddress;
                        timerExtension.BluetoothName = newExtension.BluetoothName;
                    }

                    if (timerExtension == null && newExtension != null)
                    {
                        Timer.TimerSettings.Extensions.Add(newExtension);
                    }

                    if (timerExtension != null && newExtension == null)
                    {
                        Timer.TimerSettings.Extensions.Remove(timerExtension);
                    }
                }

                // Re-sorted so added entries appear in ascending ChannelOffset order.
                Timer.TimerSettings.Extensions =
                    Timer.TimerSettings.Extensions.OrderBy(ex => ((IChannelExtension) ex).ChannelOffset)
                        .ToList();
            }
        }

        /// <summary>
        /// Returns the first entry with the given offset; entries that are not IChannelExtension
        /// map to -1 and so never match.
        /// </summary>
        private IChannelExtension GetExtensionByOffset(List<IExtension> timerSettingsExtensions, int offset)
        {
            return timerSettingsExtensions.FirstOrDefault(x =>
                ((x as IChannelExtension)?.ChannelOffset ?? -1) == offset) as IChannelExtension;
        }

        /// <summary>
        /// Queues every channel extension of the timer and starts the first connect; passing null
        /// means an empty queue neither stops connecting nor raises ExtensionChannelsInitialized.
        /// </summary>
        private void ConnectChannelExtensions()
        {
            if (Timer == null)
            {
                Logger.Write(Level.Error, "ConnectionManager->ConnectChannelExtensions: timer must not be null");
                return;
            }

            foreach (IExtension extension in Timer.TimerSettings.Extensions)
            {
                IChannelExtension channelExtension = extension as IChannelExtension;

                if (channelExtension != null)
                {
                    _extensionsToConnect.Enqueue(channelExtension);
                }
            }

            ConnectExtensionFroQueue(null);
        }

        /// <summary>
        /// Filled by ConnectChannelExtensions and drained by ConnectExtensionFroQueue; nothing in
        /// this class clears it, so entries not dequeued stay until later runs.
        /// </summary>
        private readonly Queue<IChannelExtension> _extensionsToConnect;

        /// <summary>
        /// Advances the extension chain. Example with A and B queued: the first call connects A,
        /// A's connected handler connects B, and B's handler finds the queue empty, stops
        /// connecting and raises ExtensionChannelsInitialized with B's args.
        /// </summary>
        private void ConnectExtensionFroQueue(DeviceConnectionEventArgs e)
        {
            Logger.Write(Level.Dev, $"{nameof(ConnectionManager)}->{nameof(ConnectExtensionFroQueue)}: {_extensionsToConnect.Count} Extensions to connect");
            if (_extensionsToConnect.Count > 0)
            {
                ConnectToExtension(_extensionsToConnect.Dequeue());
            }
            else
            {
                if (e != null)
                {
                    StopConnecting();

                    ExtensionChannelsInitialized?.Invoke(this, e);
                }
            }
        }

        /// <summary>
        /// Calls InitCancellation on the Bluetooth service before each attempt and drops task
        /// sources from earlier attempts, so CleanUp waits only on sources created by this attempt.
        /// </summary>
        private void InitConnecting()
        {
            BluetoothConnection.InitCancellation();

            _taskMatchingExtensions = null;
            _taskConnecting = null;
        }

        /// <summary>
        /// Clears IsConnecting and raises ConnectingStopped; connect attempts end here on failure,
        /// after the timer is connected, or after the last queued extension.
        /// </summary>
        private void StopConnecting()
        {
            Logger.Write(Level.Dev, $"ConnectionManager->StopConnecting: Stop connecting");
            IsConnecting = false;
            ConnectingStopped?.Invoke(this, null);
        }

        /// <summary>
        /// Checked after the awaits in the connect chain, so a CleanUp that cancels midway stops
        /// the remaining steps; each check is logged at Dev level.
        /// </summary>
        private bool ConnectionStopped()
        {
            Logger.Write(Level.Dev, $"{nameof(ConnectionManager)}->{nameof(ConnectionStopped)}: {BluetoothConnection.IsConnectionCancelled}");
            return BluetoothConnection.IsConnectionCancelled;
        }

        /// <summary>
        /// The connect, disconnect and failure handlers are attached together with the PIN
        /// handlers, since PIN requests arrive during the timer connect.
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
        /// keepDisconnectEvent lets CleanUp keep TimerDisconnected attached until after
        /// DisconnectAll has run.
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
        /// Extension handlers are attached separately from the timer ones; ConnectToExtension
        /// re-attaches them for each extension.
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

        /// <summary>
        /// async void handler. It completes the connect task first so CleanUp's wait ends even if
        /// the rest is cancelled. Normal mode reads the name, rotation, type, serial, channels, S25
        /// extensions and time sync; bootloader mode only reads the update type. Cancellation
        /// returns skip both StopConnecting and TimerConnected.
        /// </summary>
        private async void OnTimerConnected(object sender, DeviceConnectionEventArgs e)
        {
            _taskConnecting?.TrySetResult(true);

            Logger.Write(Level.Dev, $"ConnectionManager->OnTimerConnected: {e.BluetoothAddress} | {e.TimerName}");

            if (ConnectionStopped())
            {
                return;
            }

            ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.Info,
                Timer.Name, new[] { "connected" }, true));

            bool readExtensions = false;


            // IsTimerInBootloader reads the selected timer's bootloader flag and chooses between
            // the full read and the update-type read.
            if (!IsTimerInBootloader)
            {
                // Records which PIN handling scheme the connected device reported.
                Timer.UseNewPinHandling = e.NewPinHandling;

                // The name read from the device is stripped of characters rejected by
                // WelnodexCharacterHelper before it is stored.
                string timerName = await BluetoothConnection.ReadTimerName(e.BluetoothAddress);

                ((ITalentoDevice)Timer).BluetoothName = WelnodexCharacterHelper.RemoveInvalidWelnodexChars(timerName);

                // A zero rotation count in the event leaves the stored count unchanged.
                if (e.RotationCount != 0)
                {
                    Timer.RotationCount = e.RotationCount;
                }

                await ReadTimerType(Timer);

                Timer.SerialNumber = await BluetoothConnection.ReadSerialNumber(e.BluetoothAddress);
                // trunQty holds the last four characters of the serial number, or an empty string
                // when none was read; e.g. serial A1B2C3D4E5 gives D4E5.
                var trunQty = string.IsNullOrEmpty(Timer.SerialNumber) ? "" : Timer.SerialNumber.Substring(Timer.SerialNumber.Length - 4, 4);

                // A device still carrying either default Bluetooth name gets a name built from a
                // fixed prefix, the type name and trunQty, e.g. type name T with trunQty D4E5
                // gives the prefix followed by "T D4E5"; any other Bluetooth name is used as is.
                Timer.Name = ((ITalentoDevice)Timer).BluetoothName == "Unknown Name" ||
                             ((ITalentoDevice)Timer).BluetoothName == "Talento" ? $"Talento{Timer.TimerProperties.TimerTypeName} {trunQty}" : ((ITalentoDevice)Timer).BluetoothName;
                // For the tasuB25 OEM type, a name containing that OEM's marker is rebuilt from a
                // different fixed prefix with the same type name and trunQty.
                if ((Timer.TimerProperties.OemTimerType == OemTimerType.tasuB25) && Timer.Name.Contains("Tasu"))
                {
                    Timer.Name = $"Topica{Timer.TimerProperties.TimerTypeName} {trunQty}";
                }
                if (ConnectionStopped())
                {
                    return;
                }

                await InitTimerChannels();

                if (ConnectionStopped())
                {
                    return;
                }

                // Only S25 timers have their extensions read and possibly connected.
                if (DataHelper.CheckTimerType(Timer, TimerType.S25))
                {
                    await ReadTimerExtensions();
                    if (ConnectionStopped())
                    {
                        return;
                    }

                    // The timer is saved with the merged extension list before the extensions are
                    // connected; readExtensions defers StopConnecting until the extension queue
                    // has been worked through.
                    if (UseChannelExtensions &&
                        Timer.TimerSettings.Extensions != null &&
                        Timer.TimerSettings.Extensions.Count > 0)
                    {
                        DataService.SaveSelectedTimer();
                        readExtensions = true;
                        ConnectChannelExtensions();
                    }
                }

                // Time sync runs after all reads, and only when enabled in the timer's settings.
                if (Timer.TimerSettings.TimeSync)
                {
                    await BluetoothConnection.SynchronizeTime(e.BluetoothAddress);
                }
            }
            else
            {
                // In bootloader mode none of the normal reads run; only the firmware-update type
                // value is fetched.
                int upDateFunctionTimerType = await FWUpdateTimerType(Timer);

                // The top four bits of the bootloader's type value are compared with C15; for
                // example 0x35 >> 4 gives 3. A match only sets IsCE2, any other value is mapped to
                // an OEM type using the full value.
                if ((upDateFunctionTimerType >> 4) == (int)TimerType.C15)
                {
                    Timer.IsCE2 = true;
                }
                else
                {
                    Timer.TimerProperties.OemTimerType = DataService.GetOemTypeFromId(upDateFunctionTimerType);
                }
            }

            // With no extension connects pending, connecting ends here before TimerConnected is
            // raised; otherwise ConnectExtensionFroQueue ends it after the last extension.
            if (!readExtensions)
            {
                StopConnecting();
            }

            // Forwarded with the original sender and args from the Bluetooth service.
            TimerConnected?.Invoke(sender, e);
        }

        /// <summary>
        /// A disconnect while IsConnecting is true is handled as a failed connect and is not
        /// reported as TimerDisconnected.
        /// </summary>
        private void OnTimerDisconnected(object sender, DeviceDisconnectedEventArgs e)
        {
            if (IsConnecting)
            {
                OnTimerConnectionFailed(sender, new DeviceConnectionEventArgs(e.DeviceName, e.Address, 0, null, false));
                return;
            }

            Logger.Write(Level.Dev, $"ConnectionManager->OnTimerDisconnected: {e.Address} | {e.DeviceName}");

            // Completes a pending disconnect wait, if one exists.
            _tsc?.TrySetResult(true);

            StopConnecting();
            TimerDisconnected?.Invoke(sender, new DeviceDisconnectedEventArgs(e.DeviceName, e.Address));
        }

        private void OnTimerConnectionFailed(object sender, DeviceConnectionEventArgs e)
        {
            // The connect task is completed even when cancelled, so CleanUp's wait can end early.
            _taskConnecting?.TrySetResult(true);

            if (ConnectionStopped())
            {
                return;
            }

            // A failure during an extension connect arrives through the timer event and is handed
            // to the extension handler, which keeps the queue moving.
            if (_isConnectingExtension)
            {
                OnExtensionConnectionFailed(sender, e);
                return;
            }

            Logger.Write(Level.Error, $"{nameof(ConnectionManager)}->{nameof(OnTimerConnectionFailed)}: {e.BluetoothAddress} | {e.TimerName}");
            ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.Error,
                e.TimerName, new[] { "connectionFailed" }, true));

            StopConnecting();

            // Marking the timer offline makes the next Connect scan for it again before
            // connecting.
            Timer.OnlineState = false;
            TimerConnectionFailed?.Invoke(sender, e);
        }

        /// <summary>
        /// Looks up the connected extension by address among the timer's stored extensions; an
        /// unknown address skips the type read, but the event is still forwarded and the queue
        /// advances.
        /// </summary>
        private async void OnExtensionConnected(object sender, DeviceConnectionEventArgs e)
        {
            if (ConnectionStopped())
            {
                return;
            }

            Logger.Write(Level.Dev, $"ConnectionManager->OnExtensionConnected: {e.BluetoothAddress} | {e.TimerName}");

            ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.Info,
                e.TimerName, new[] { "connected" }, true));

            // string.Equals compares ordinally and is case-sensitive, so addresses must match
            // exactly.
            IExtension extension = Timer.TimerSettings.Extensions.FirstOrDefault(x =>
               ((ITalentoDevice)x).BluetoothAddress.Equals(e.BluetoothAddress));

            if (extension != null)
            {
                ((ITalentoDevice)extension).BluetoothName = e.TimerName;
                await ReadExtensionType(extension);
            }

            ExtensionConnected?.Invoke(sender, e);
            // Each connected extension advances the queue; the last one ends connecting and raises
            // ExtensionChannelsInitialized.
            ConnectExtensionFroQueue(e);
        }

        private void OnExtensionDisconnected(object sender, DeviceDisconnectedEventArgs e)
        {
            Logger.Write(Level.Dev, $"ConnectionManager->OnExtensionDisconnected: {e.Address} | {e.DeviceName}");

            // Completes a pending disconnect wait before forwarding the event.
            _tsc?.TrySetResult(true);

            ExtensionDisconnected?.Invoke(sender, new DeviceDisconnectedEventArgs(e.DeviceName, e.Address));
        }

        /// <summary>
        /// A failed extension does not stop the chain: after reporting it, the next queued
        /// extension is tried.
        /// </summary>
        private void OnExtensionConnectionFailed(object sender, DeviceConnectionEventArgs e)
        {
            _taskConnecting?.TrySetResult(true);

            if (ConnectionStopped())
            {
                return;
            }

            Logger.Write(Level.Error, $"{nameof(ConnectionManager)}->{nameof(OnExtensionConnectionFailed)}: {e.BluetoothAddress} | {e.TimerName}");
            ConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs(Level.Error,
                e.TimerName, new[] { "connectionFailed" }, true));

            ExtensionConnectionFailed?.Invoke(sender, e);
            ConnectExtensionFroQueue(e);
        }

        private void OnPinFailed(object sender, DeviceConnectionEventArgs e)
        {
            if (ConnectionStopped())
            {
                return;
            }

            Logger.Write(Level.Error, $"{nameof(ConnectionManager)}->{nameof(OnPinFailed)}: {e.BluetoothAddress} | {e.TimerName}");
            PinFailed?.Invoke(sender, e);
        }

        /// <summary>
        /// Records that the timer is PIN protected and which PIN handling scheme it uses before
        /// listeners are asked for a PIN.
        /// </summary>
        private void OnPinRequired(object sender, DeviceConnectionEventArgs e)
        {
            if (ConnectionStopped())
            {
                return;
            }

            Timer.IsPinProtected = true;
            Timer.UseNewPinHandling = e.NewPinHandling;
            Logger.Write(Level.Dev, $"{nameof(ConnectionManager)}->{nameof(OnPinRequired)}: {e.BluetoothAddress} | {e.TimerName} | {e.Message}");
            PinRequired?.Invoke(sender, e);
        }

        private void OnPinSuccessful(object sender, DeviceConnectionEventArgs e)
        {
            if (ConnectionStopped())
            {
                return;
            }

            Logger.Write(Level.Dev, $"{nameof(ConnectionManager)}->{nameof(OnPinSuccessful)}: {e.BluetoothAddress} | {e.TimerName}");
            PinSuccessful?.Invoke(sender, e);
        }

        /// <summary>
        /// Reads the type value the device reports in bootloader mode; OnTimerConnected uses it to
        /// set IsCE2 or the OEM type.
        /// </summary>
        public async Task<int> FWUpdateTimerType(ITalentoDevice device)
        {
            return await BluetoothConnection.FWUpdateReadTimerType(device.BluetoothAddress);
        }

        #endregion

        #region General

        /// <summary>
        /// async void: the first check includes the cloud scan and resets AwsOnlineState;
        /// afterwards a LAN-only check runs every 30000 ms until StopLanAutoScan cancels the token.
        /// </summary>
        public async void StartLanAutoScan()
        {
            _periodicTaskCancellation = new System.Threading.CancellationTokenSource();

            await CheckOnlineState(true);

            PeriodicTask.Run(async () => await CheckOnlineState(false), 30000,
                _periodicTaskCancellation.Token);
        }

        /// <summary>
        /// Does nothing when the scan was never started.
        /// </summary>
        public void StopLanAutoScan()
        {
            _periodicTaskCancellation?.Cancel();
        }

        /// <summary>
        /// Sends the program to every timer in the group.
        /// </summary>
        public async void SendProgramToGroup(IGroup group, ITimerProgram program)
        {
            // transmissionCount goes out with every status; it is incremented at the start of each
            // timer's attempt, so the first timer's "sendProgram" status carries 0 and its result
            // carries 1.
            int transmissionCount = 0;

            TransmissionStatus?.Invoke(this,
                new TransmissionEventArgs(null, null, "transferstarted", true,
                true, transmissionCount));

            // Timers are handled one after another; a failure for one timer is reported and the
            // loop moves on to the next.
            foreach (Guid timerId in group.TimerList)
            {
                ILanGateway lanGateway = DataService.GetLanGatewayByTimerId(timerId);
                ITimer timer = DataService.GetTimerById(timerId);

                TransmissionStatus?.Invoke(this,
                    new TransmissionEventArgs(timer.Name, lanGateway.Name, "sendProgram", true,
                        true, transmissionCount));
                try
                {
                    transmissionCount++;
                    ConnectionResult connectionResult = null;

                    // The local LAN route is preferred; the cloud route by gateway id is used only
                    // when the gateway is not reachable on LAN, and with neither an offline status
                    // is sent.
                    if (lanGateway.LanOnlineState)
                    {
                        // The stored PIN is preferred, and the temporary PIN is used when none is
                        // stored.
                        string pin = string.IsNullOrEmpty(lanGateway.Pin) ? lanGateway.TemporaryPin : lanGateway.Pin;

                        connectionResult = await LanConnection.SendProgram(lanGateway, pin, timer.SystemCount.ToString(),
                            program);
                    }
                    else if (lanGateway.AwsOnlineState)
                    {
                        connectionResult = await AwsConnection.SendProgram(lanGateway.LanGatewayId.ToString(),
                            timer.SystemCount, program);
                    }
                    else
                    {
                        connectionResult = new ConnectionResult(false);
                        transmissionCount++;
                        TransmissionStatus?.Invoke(this,
                            new TransmissionEventArgs(timer.Name, lanGateway.Name,
                                "lanGatewayOffline", true, false, transmissionCount));
                    }

                    // On success the timer takes program.Clone() as its program and is saved
                    // before success is reported.
                    if (connectionResult.Successful)
                    {
                        timer.TimerProgram = program.Clone();
                        DataService.SaveTimer(timer);
                        TransmissionStatus?.Invoke(this,
                            new TransmissionEventArgs(timer.Name, lanGateway.Name, "successful", true,
                                true,
                                transmissionCount));
                    }
                    else
                    {
                        // A failure message containing "Forbidden" is reported under the key
                        // "pinFailed"; any other message is passed through as text with the fourth
                        // argument false.
                        if (connectionResult.Message.Contains("Forbidden"))
                        {
                            TransmissionStatus?.Invoke(this,
                                new TransmissionEventArgs(timer.Name, lanGateway.Name, "pinFailed", true,
                                    false,
                                    transmissionCount));
                        }
                        else
                        {
                            TransmissionStatus?.Invoke(this,
                                new TransmissionEventArgs(timer.Name, lanGateway.Name, connectionResult.Message,
                                    false, false,
                                    transmissionCount));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write(Level.Error, $"{nameof(LanConnection)}->{nameof(SendProgramToGroup)}:[{lanGateway.NetConfig.GetAddress()}] {ex}");
                    TransmissionStatus?.Invoke(this,
                        new TransmissionEventArgs(timer.Name, lanGateway.Name, ex.Message,
                            false, false,
                            transmissionCount));
                }
            }
        }

        /// <summary>
        /// Starts one LAN check per gateway that has a network address, optionally adds cloud
        /// discovery tasks, waits for all of them, then refreshes the gateway list.
        /// </summary>
        private async Task CheckOnlineState(bool withAWS)
        {
            List<Task> tasks = new List<Task>();
            try
            {
                foreach (ILanGateway timer in DataService.LanGateways)
                {
                    // On the full check every gateway's AwsOnlineState is cleared before the cloud
                    // scan runs.
                    if (withAWS)
                    {
                        timer.AwsOnlineState = false;
                    }

                    // Gateways without a network address get no LAN check and keep their previous
                    // LAN state.
                    if (timer.NetConfig != null && !string.IsNullOrEmpty(timer.NetConfig.GetAddress()))
                    {
                        // ##  LAN  ##
                        tasks.Add(SetOnlineStateLan(timer));
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write(Level.Error, $"{nameof(ConnectionManager)}->{nameof(CheckOnlineState)}: {e}");
            }
            // The cloud scan needs cloud use allowed, a stored username and password, and an
            // internet connection.
            if (withAWS && ApplicationContext.Instance.Settings.IsAwsAllowed &&
                !string.IsNullOrEmpty(ApplicationContext.Instance.Settings.Username) &&
                !string.IsNullOrEmpty(ApplicationContext.Instance.Settings.Password) &&
                AwsConnection.CheckInternetConnection())
            {
                // ##  CLOUD  ##
                ConnectionResult cloudResult = await AwsConnection.ScanAwsForThings();
                if (cloudResult.Successful)
                {
                    // The scan result is a list of id strings; each is parsed as a Guid and added
                    // as a gateway task awaited with the LAN checks.
                    foreach (string ggId in cloudResult.Result as List<string>)
                    {
                        tasks.Add(AwsConnection.AddThingAsLanGateway(Guid.Parse(ggId)));
                    }
                }
                else
                {
                    Logger.Write(Level.Error, $"{nameof(ConnectionManager)}->{nameof(CheckOnlineState)}: {cloudResult.Message}");
                }
            }

            // The LAN and cloud tasks run concurrently; the gateway list is updated only after all
            // of them finish.
            await Task.WhenAll(tasks);

            DataService.UpdateLanGatewayList();
        }

        /// <summary>
        /// The "Ping" ensures that all Timersettings are up to date.
        /// </summary>
        private async Task SetOnlineStateLan(ILanGateway lanGateway)
        {
            // Makes up to six pings one second apart, then up to six status reads; a gateway that
            // answers both is marked online and takes the status, and the gateway is saved in
            // every outcome.
            Logger.Write(Level.Info, $"{nameof(ConnectionManager)}->{nameof(SetOnlineStateLan)}: LAN Ping NOW");
            bool lanPingResult = await LanConnection.PingDevice(lanGateway.NetConfig.GetAddress());

            if (!lanPingResult)
            {
                // Setting repeat to 5 ends the loop after a success; if every attempt fails, 1 + 5
                // pings are made with about 5 seconds of delay.
                for (int repeat = 0; repeat < 5; repeat++)
                {
                    await Task.Delay(1000);
                    lanPingResult = await LanConnection.PingDevice(lanGateway.NetConfig.GetAddress());

                    if (lanPingResult)
                    {
                        repeat = 5;
                    }
                }
            }

            Logger.Write(Level.Info, $"{nameof(ConnectionManager)}->{nameof(SetOnlineStateLan)}: LAN Ping {lanGateway.NetConfig.GetAddress()}: {lanGateway.LanOnlineState}");

            if (lanPingResult)
            {
                ConnectionResult status = await LanConnection.ReceiveStatus(lanGateway.NetConfig.GetAddress(),
                    lanGateway.NetConfig.Port);

                if (!status.Successful)
                {
                    // Same retry pattern as the ping: at most five more status reads one second
                    // apart.
                    for (int repeat = 0; repeat < 5; repeat++)
                    {
                        await Task.Delay(1000);
                        status = await LanConnection.ReceiveStatus(lanGateway.NetConfig.GetAddress(),
                            lanGateway.NetConfig.Port);

                        if (status.Successful)
                        {
                            repeat = 5;
                        }
                    }
                }

                if (status.Successful)
                {
                    lanGateway.LanOnlineState = true;
                    ILanGatewayStatus onlineSettings = status.Result as ILanGatewayStatus;

                    // Example: a status listing 3 systems while the settings know 2 connected
                    // timers triggers a full settings read, override and then the status update;
                    // if that settings read fails the status is not applied, but the gateway stays
                    // marked online.
                    if (onlineSettings.Systems.Count > lanGateway.LanGatewaySettings.ConnectedTimers.Count)
                    {
                        // we found more timers.
                        // #   We  must  read the  real  settings   #
                        ConnectionResult settings = await LanConnection.ReceiveSettings(lanGateway.NetConfig.GetAddress(),
                            lanGateway.NetConfig.Port, lanGateway.NetConfig.MacAddress, lanGateway.Pin);

                        if (settings.Successful)
                        {
                            lanGateway.OverrideSettings(settings.Result as ILanGateway);
                            lanGateway.ApplyStatus(onlineSettings);
                        }
                    }
                    else
                    {
                        lanGateway.ApplyStatus(onlineSettings);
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

            // Saved whether the gateway turned out online or offline.
            DataService.SaveLanGateway(lanGateway);
        }

        #endregion
    }
}
