/*
 * Connects the app to Bluetooth LE timers and their channel extensions through
 * ITimerConnectionNew. It wraps the IBluetoothLEServiceNew handed to Initialize, turns its device
 * events into timer or extension events, and turns characteristic reads and writes into names,
 * settings, switching programs, time, PIN exchanges and firmware updates. Most public operations
 * run one at a time through a single static SemaphoreSlim, which AddSemaphore takes and
 * ReleaseSemaphore frees; some of them leave the release to a later device event. Whether an id is
 * handled with the extension or the timer protocol depends on the extensions collected by
 * OnDeviceDiscovered, so discovery has to run before protocol choice works. IsConnectionCancelled
 * stays true until InitCancellation has run, so most operations return early before that call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Welnodex.V16.Core.Base.Connection.Timer.Helper;
using Welnodex.V16.Core.Base.Connection.Timer.Text;
using Welnodex.V16.Core.Base.Helper;
using Welnodex.V16.Core.Interfaces;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Constants;
using Welnodex.V16.Core.Interfaces.Device;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using Welnodex.V16.Core.Interfaces.Devices;
using System.Threading;
using Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE.FirmwareUpdate;
using System.Timers;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
using Welnodex.V16.Core.Interfaces.Utils.Connection;

namespace Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE
{
    public class BluetoothConnectionNew: ITimerConnectionNew
    {

        #region Fields 
        /// <summary>
        /// How far queued writes may run ahead of the last confirmed packet count before
        /// OnWriteProgress starts waiting. With 30 packets confirmed, waiting begins once more than
        /// 54 commands are reported written.
        /// </summary>
        private const int PROGRAMOVERHEAD = 24;

        /// <summary>
        /// Ids that raised a connected event, for timers and extensions alike. OnStopWatchElapsed
        /// checks it to decide whether a connect attempt timed out, and ConnectToDevice removes the
        /// id first so an old entry cannot hide a new timeout.
        /// </summary>
        private readonly List<Guid> _connectedTimer = new List<Guid>();
        /// <summary>
        /// One timer shared by every connect attempt, so a newer ConnectToDevice replaces the
        /// pending timeout of an older one rather than running beside it.
        /// </summary>
        private readonly System.Timers.Timer _stopWatch = new System.Timers.Timer { AutoReset = false, Interval = 10000 };

        private IBluetoothLEServiceNew _bluetoothService;
        /// <summary>
        /// Extensions seen while scanning, filled by OnDeviceDiscovered and unique by Id. It is the
        /// source for IsExtensionByAddress, and so for GetConnectionProtocol, and it is the pool
        /// TryFindExtensions matches against.
        /// </summary>
        private List<IExtension> _discoveredExtensions;
        /// <summary>
        /// Ids of discovered devices whose service was not recognised as an extension, each stored
        /// once.
        /// </summary>
        private List<Guid> _discoveredTimer;
        private ChannelExtensionConnectionProtocol _extensionProtocol;
        private FirmwareUpdateServiceNew _firmwareUpdateservice;
        /// <summary>
        /// Null until InitCancellation runs. IsConnectionCancelled treats null the same as a
        /// requested cancellation.
        /// </summary>
        private CancellationTokenSource _cancellationToken;
        /// <summary>
        /// Lambda that captures the id of the latest connect attempt. It is kept in a field so it
        /// can be detached from _stopWatch later.
        /// </summary>
        private ElapsedEventHandler _stopWatchElapsedHandler;
        private TimerConnectionProtocol _timerProtocol;
        private int _writtenPackageCount;
        /// <summary>
        /// Commands written so far by WriteQueuePart during a manual program transfer.
        /// OnPacketCountValueChanged compares the device's count against it before sending the next
        /// batch.
        /// </summary>
        private int _writtenCommandsCount;
        /// <summary>
        /// Number of data commands in _queue after the direction and packet-count commands have
        /// been taken off. WriteQueuePart stops once _writtenCommandsCount reaches it.
        /// </summary>
        private int _totalWriteCommandsCount;
        /// <summary>
        /// True while a WriteQueuePart batch runs. OnPacketCountValueChanged waits on it so that
        /// two batches never interleave on _queue.
        /// </summary>
        private bool _isWriting;
        /// <summary>
        /// Write queue shared between SendTimerProgram, which fills it, and WriteQueuePart, which
        /// drains it across notification-driven batches.
        /// </summary>
        private Queue<ICharacteristicWriteCommand> _queue;
        /// <summary>
        /// Device that OnPinValueChanged reports to and turns notifications off on. Every PIN
        /// method and SendTimerProgram overwrite it, so only the most recent target is remembered.
        /// </summary>
        private Guid _notifyAddress;
        /// <summary>
        /// Each PIN retry round sets this to true. OnPinValueChanged clears it when the device
        /// answers success or failure, and that ends the retry loop.
        /// </summary>
        private bool _tryPinHandlingAgain;
        /// <summary>
        /// Completed by OnExtensionConnected (true) or OnExtensionConnectionFailed (false) while
        /// TryFindExtensionsByDeviceId waits on a connect attempt. A new one is created for each
        /// attempt.
        /// </summary>
        private TaskCompletionSource<bool> _taskCompletionSource;
        /// <summary>
        /// First byte of the latest packet-count notification. OnWriteProgress uses it to throttle
        /// queued writes.
        /// </summary>
        private int _confirmedWrittenPackages;
        /// <summary>
        /// Set only by ConfirmPin, so that a successful PIN answer also raises TimerConnected.
        /// OnPinValueChanged clears it after use.
        /// </summary>
        private bool _confirmPin;
        /// <summary>
        /// Static, so one slot is shared by every BluetoothConnectionNew instance, and operations
        /// on different devices also wait for each other.
        /// </summary>
        private static readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Starts at -1. The first AddSemaphore brings it to 0, and ReleaseSemaphore does nothing
        /// while it is negative. One Add followed by one Release returns it to -1.
        /// </summary>
        private int _semaphoreCount = -1;
        #endregion

        #region Events       
        /// <summary>
        /// Connection events are split by GetConnectionProtocol's rule: ids found in
        /// _discoveredExtensions raise the extension events, all others raise the timer events.
        /// </summary>
        public event EventHandler<DeviceDiscoveredEventArgs> TimerDiscovered;
        public event EventHandler<DeviceConnectionEventArgs> TimerConnected;
        public event EventHandler<DeviceConnectionEventArgs> TimerConnectionFailed;
        public event EventHandler<DeviceDisconnectedEventArgs> TimerDisconnected;

        public event EventHandler<DeviceDiscoveredEventArgs> ExtensionDiscovered;
        public event EventHandler<DeviceConnectionEventArgs> ExtensionConnected;
        public event EventHandler<DeviceConnectionEventArgs> ExtensionConnectionFailed;
        public event EventHandler<DeviceDisconnectedEventArgs> ExtensionDisconnected;

        public event EventHandler<EventArgs> AllDisconnected;

        /// <summary>
        /// PIN events come from OnDeviceConnected (PinRequired) and OnPinValueChanged
        /// (PinSuccessful, PinFailed).
        /// </summary>
        public event EventHandler<DeviceConnectionEventArgs> PinRequired;
        public event EventHandler<DeviceConnectionEventArgs> PinFailed;
        public event EventHandler<DeviceConnectionEventArgs> PinSuccessful;
        public event EventHandler<DeviceDisconnectedEventArgs> TimerOffline;
        public event EventHandler<EventArgs> ScanTimeoutElapsed;
        public event EventHandler<TimerProgramReceivedEventArgs> TimerProgramReceived;
        public event EventHandler<TimerSettingsReceivedEventArgs> TimerSettingsReceived;


        public event EventHandler<ProgressEventArgs> WriteProgress;
        public event EventHandler<ProgressEventArgs> ReadProgress;

        public event EventHandler<FirmwareUpdateProgressEventArgs> FirmwareUpdateProgress;
        public event EventHandler<FirmwareUpdateCompleteEventArgs> FirmwareUpdateComplete;
        public event EventHandler<EventArgs> FirmwareUpdateFailed;

        #endregion Events

        #region Methods

        /// <summary>
        /// If service is not an IBluetoothLEServiceNew, _bluetoothService becomes null and nothing
        /// else is set up. Otherwise event handlers, the firmware update service, the discovery
        /// lists and both protocols are (re)created, so Initialize must run before any other member
        /// is used.
        /// </summary>
        public void Initialize<T>(T service)
        {
            _bluetoothService = service as IBluetoothLEServiceNew;

            if (_bluetoothService != null)
            {
                Logger.Write(Level.Info, "BluetoothConnection - Initialze bluetooth service");
                // Removing the handlers before adding them keeps each one attached once when
                // Initialize runs again with the same service.
                RemoveDeviceConnectionEvents();
                AddDeviceConnectionEvents();

                _firmwareUpdateservice = new FirmwareUpdateServiceNew(_bluetoothService);
                
                // The discovery lists start empty again, so extensions seen before
                // re-initialisation no longer count as extensions for protocol choice.
                _discoveredTimer = new List<Guid>();
                _discoveredExtensions = new List<IExtension>();
                _timerProtocol = ConnectionProtocolManager.TimerProtocol;
                _extensionProtocol = ConnectionProtocolManager.ChannelExtensionProtocol;
            }
        }

        /// <summary>
        /// Replaces the source, so a cancellation requested earlier no longer blocks operations.
        /// The old source is not cancelled.
        /// </summary>
        public void InitCancellation()
        {
            _cancellationToken = new CancellationTokenSource();
        }
               

        /// <summary>
        /// Cancels the current token.
        /// </summary>
        public void Cancel()
        {
            // Does nothing before InitCancellation. Running work stops only where it checks
            // IsConnectionCancelled, and no semaphore slot is released here.
            if (_cancellationToken != null)
            {
                _cancellationToken.Cancel();
            }
        }
        
        /// <summary>
        /// Contains no await, so it completes synchronously with the service's answer.
        /// </summary>
        public async Task<bool> IsConnectionEnabled()
        {

            var enabled =  _bluetoothService.IsBluetoothEnabled();
            Logger.Write(Level.Debug, $"BluetoothConnection->{nameof(IsConnectionEnabled)}: Connection enabled: {enabled}");
            return enabled;

        }

        public bool IsConnectionCancelled => _cancellationToken == null || _cancellationToken.IsCancellationRequested;

        /// <summary>
        /// Starts at true. Only a TypeLoadException from the service turns it into false; any other
        /// exception reaches the caller.
        /// </summary>
        public bool CheckConnectionSupport()
        {
            var supported = true;

            try
            {
                supported = _bluetoothService.CheckConnectionSupport();
            }
            catch (TypeLoadException)
            {
                supported = false;
            }

            Logger.Write(Level.Debug, $"BluetoothConnection->{nameof(CheckConnectionSupport)}: Connection suported: {supported}");

            return supported;
        }

        /// <summary>
        /// Guid.Empty is answered with false without asking the service.
        /// </summary>
        public bool IsConnectedToDevice(Guid id)
        {
            var connected = false;

            if (!id.Equals(Guid.Empty))
            {
                connected = _bluetoothService.IsConnectedTo(id);
            }

            Logger.Write(Level.Info, $"BluetoothConnection->{nameof(IsConnectedToDevice)}: {id} - {connected}");
            return connected;
        }

        /// <summary>
        /// The scan filter covers the devices supported by both the timer protocol and the
        /// extension protocol.
        /// </summary>
        public void StartBluetoothScan()
        {
            _bluetoothService.StartBluetoothScan(TimerConnectionHelper.GetSupportedDevices(_timerProtocol, _extensionProtocol));
        }

        public void StopBluetoothScan()
        {
            _bluetoothService.StopBluetoothScan();
        }

        public async Task ConnectToDevice(Guid id)
        {
            // The lock is released again before the connection finishes, so a later caller can
            // take the slot before OnDeviceConnected arrives. OnDeviceConnected does not release
            // it again.
            await AddSemaphore("ConnectToDevice");
            try
            {
                // The cancelled path releases here because the return skips the release at the end
                // of the try block.
                if (IsConnectionCancelled)
                {
                    ReleaseSemaphore("ConnectToDevice");
                    return;
                }

                Logger.Write(Level.Debug, $"BluetoothConnection->ConnectToDevice: {id}");
                // Clearing the id first means that only a connected event arriving after this
                // attempt counts for its timeout.
                _connectedTimer.RemoveAll(x => x.Equals(id));
                _bluetoothService.ConnectToDevice(id);

                // Starts a one-shot 10000 ms timer (AutoReset is false). If the device is not in
                // _connectedTimer when it fires, TimerConnectionFailed is raised. The handler of an
                // earlier call is detached first.
                _stopWatch.Elapsed -= _stopWatchElapsedHandler;
                _stopWatchElapsedHandler = (sender, e) => OnStopWatchElapsed(sender, e, id);
                _stopWatch.Elapsed += _stopWatchElapsedHandler;
                _stopWatch.Start();
                ReleaseSemaphore("ConnectToDevice");
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so the caller sees a completed task even
                // when connecting could not start.
                Logger.Write(Level.Error, $"BluetoothConnection->{nameof(ConnectToDevice)}: {e}");
                ReleaseSemaphore("ConnectToDevice");
            }
        }

        /// <summary>
        /// Returns null when cancelled, an empty list when the read or parsing throws, and
        /// otherwise the parsed extensions with Ids filled from discovery by Bluetooth address.
        /// </summary>
        public async Task<List<IExtension>> ReadTimerExtensions(Guid id)
        {
            await AddSemaphore("ReadTimerExtensions");
            try
            {
                if (IsConnectionCancelled)
                {
                    return null;
                }
                List<IExtension> extensions = null;

                try
                {
                    extensions = PackageReader.DisassembleTimerExtensions(
                        await _bluetoothService.ReadSettingsCharacteristic(
                            GetConnectionProtocol(id),
                            id,
                            CharacteristicType.AvailableChannels));

                    // The logged figure is twice the extension count, matching the two channels
                    // per extension that UpdateTimerAndExtensionChannels hands out.
                    Logger.Write(Level.Debug,
                        $"BluetoothConnection->{nameof(ReadTimerExtensions)}: Available channels {extensions.Count*2}");
                }
                catch (Exception e)
                {
                    Logger.Write(Level.Debug,
                        $"BluetoothConnection->{nameof(ReadTimerExtensions)}: Available channels error {e}");
                    return new List<IExtension>();
                }
                
                // Extensions whose address was not discovered get Guid.Empty here, which
                // MatchedAllExtensions counts as unmatched.
                extensions = AddIdToExtensions(extensions);
                return extensions;
            }
            finally
            {
                ReleaseSemaphore("ReadTimerExtensions");
            }
        }

        /// <summary>
        /// Returns false at once when either list is null or empty. Otherwise it matches in two
        /// passes, cheap native-MAC lookup first and then device-ID lookup that may connect to
        /// devices, and returns true only if every entry ends with a non-empty Id. Example: three
        /// extensions, two found by native MAC, so the second pass runs for the third.
        /// </summary>
        public async Task<bool> TryFindExtensions(List<IExtension> extensions)
        {

            if (_discoveredExtensions == null || _discoveredExtensions.Count == 0 || extensions == null || extensions.Count == 0)
            {
                return false;
            }

            foreach (var extension in extensions)
            {
                // Resetting every Id means the result reflects only matches made in this call, not
                // Ids left over from earlier ones.
                extension.Id = Guid.Empty;
            }

            TryFindExtensionsByNativeMac(extensions);

            if (MatchedAllExtensions(extensions))
            {
                return true;
            }

            if(IsConnectionCancelled)
            {
                return false;
            }

            // The slow pass: it may connect to each unmatched discovered extension, taking up to
            // about 3 s per attempt.
            await TryFindExtensionsByDeviceId(extensions);

            if (MatchedAllExtensions(extensions))
            {
                return true;
            }

            return false;

        }

        /// <summary>
        /// Declared async void, so callers cannot await it; the outcome arrives through
        /// PinSuccessful, PinFailed and TimerConnected. Each round takes the lock, reads the
        /// rotation count, enables PIN notifications and writes the confirm command. Rounds repeat
        /// every 3 s, up to 5 times, until the device answers. With no answer, five commands are
        /// sent over roughly 15 s.
        /// </summary>
        public async void ConfirmPin(Guid id, string pin, bool isPinEncrypted, string nativeMac = null)
        {
            var tryCount = 0;

            do
            {

                _tryPinHandlingAgain = true;

                await AddSemaphore("ConfirmPin");
                try
                {
                    if (IsConnectionCancelled)
                    {
                        // Breaking inside the try still runs finally, so the slot is released, and
                        // the loop ends without the 3 s delay.
                        break;
                    }

                    // The rotation count goes into the command built by WriteCommandCreatorNew. -1
                    // means the read returned null, and the loop then stops without writing.
                    var rotationCount = await ReadRotationCount(id);

                    if (rotationCount == -1)
                    {
                        break;
                    }

                    // Detaching before attaching keeps a single OnPinValueChanged subscription
                    // across retry rounds.
                    _bluetoothService.CharacteristicValueChanged -= OnPinValueChanged;
                    _bluetoothService.CharacteristicValueChanged += OnPinValueChanged;

                    Logger.Write(Level.Debug, $"BluetoothConnection->ConfirmPin: Confirm pin");
                    if (await _bluetoothService.EnableValueChanged(
                        id,
                        GetConnectionProtocol(id).ConfigService,
                        GetConnectionProtocol(id).GetCharacteristic(CharacteristicType.PinReadCommand).UUID))
                    {
                        // Set only after notifications are on, so the handler reports for this
                        // device. _confirmPin makes a success also raise TimerConnected.
                        _notifyAddress = id;
                        _confirmPin = true;
                        await _bluetoothService.WriteCharacteristic(
                            WriteCommandCreatorNew.ConfirmPin(
                            GetConnectionProtocol(id),
                            id,
                            pin,
                            rotationCount,
                            isPinEncrypted, nativeMac));
                    }
                    else
                    {
                        _bluetoothService.CharacteristicValueChanged -= OnPinValueChanged;
                        Logger.Write(Level.Debug, $"BluetoothConnection->ConfirmPin: Notify failed");
                    }
                }
                finally
                {
                    ReleaseSemaphore("ConfirmPin");
                }

                // The wait happens outside the lock and gives the device time to notify.
                // OnPinValueChanged may clear _tryPinHandlingAgain meanwhile, which ends the loop.
                await Task.Delay(3000);
                tryCount++;
            } while (tryCount < 5 && _tryPinHandlingAgain == true);
        }

        /// <summary>
        /// Same retry pattern as ConfirmPin: 5 rounds, 3 s apart. It does not set _confirmPin, so a
        /// successful change raises PinSuccessful but no TimerConnected of its own.
        /// </summary>
        public async void ChangePin(Guid id, string newPin, string oldPin, string nativeMac = null)
        {
            var tryCount = 0;

            do
            {

                _tryPinHandlingAgain = true;

                await AddSemaphore("ChangePin");
                try
                {
                    if (IsConnectionCancelled)
                    {
                        break;
                    }

                    var rotationCount = await ReadRotationCount(id);

                    if (rotationCount == -1)
                    {
                        break;
                    }

                    _bluetoothService.CharacteristicValueChanged -= OnPinValueChanged;
                    _bluetoothService.CharacteristicValueChanged += OnPinValueChanged;

                    Logger.Write(Level.Debug, $"BluetoothConnection->ChangePin: Change pin");
                    if (await _bluetoothService.EnableValueChanged(
                        id,
                        GetConnectionProtocol(id).ConfigService,
                        GetConnectionProtocol(id).GetCharacteristic(CharacteristicType.PinReadCommand).UUID))
                    {
                        _notifyAddress = id;
                        await _bluetoothService.WriteCharacteristic(
                            WriteCommandCreatorNew.ChangePin(
                            GetConnectionProtocol(id),
                            id,
                            newPin,
                            oldPin,
                            rotationCount, nativeMac));
                    }
                    else
                    {
                        _bluetoothService.CharacteristicValueChanged -= OnPinValueChanged;
                        Logger.Write(Level.Debug, $"BluetoothConnection->ChangePin: Notify failed");
                    }

                }
                finally
                {
                    ReleaseSemaphore("ChangePin");
                }

                await Task.Delay(3000);
                tryCount++;
            } while (tryCount < 5 && _tryPinHandlingAgain == true);
        }

        /// <summary>
        /// Same retry pattern as ConfirmPin, sending the remove-PIN command. A success raises
        /// PinSuccessful only, unless _confirmPin is still set.
        /// </summary>
        public async void RemovePin(Guid id, string pin, string nativeMac = null)
        {
            var tryCount = 0;

            do
            {
                _tryPinHandlingAgain = true;

                await AddSemaphore("RemovePin");
                try
                {
                    if (IsConnectionCancelled)
                    {
                        break;
                    }

                    var rotationCount = await ReadRotationCount(id);

                    if (rotationCount == -1)
                    {
                        break;
                    }

                    _bluetoothService.CharacteristicValueChanged -= OnPinValueChanged;
                    _bluetoothService.CharacteristicValueChanged += OnPinValueChanged;

                    Logger.Write(Level.Debug, $"BluetoothConnection->ConfirmPin: Remove pin");
                    if (await _bluetoothService.EnableValueChanged(
                        id,
                        GetConnectionProtocol(id).ConfigService,
                        GetConnectionProtocol(id).GetCharacteristic(CharacteristicType.PinReadCommand).UUID))
                    {
                        _notifyAddress = id;
                        await _bluetoothService.WriteCharacteristic(
                            WriteCommandCreatorNew.RemovePin(
                            GetConnectionProtocol(id),
                            id,
                            pin,
                            rotationCount, nativeMac));
                    }
                    else
                    {
                        _bluetoothService.CharacteristicValueChanged -= OnPinValueChanged;
                        Logger.Write(Level.Debug, $"BluetoothConnection->ConfirmPin: Notify failed");
                    }
                }
                finally
                {
                    ReleaseSemaphore("RemovePin");
                }

                await Task.Delay(3000);
                tryCount++;
            } while (tryCount < 5 && _tryPinHandlingAgain == true);
        }

        /// <summary>
        /// The slot is released here only when the service call throws. Otherwise it stays taken
        /// until the disconnect event reaches OnDeviceDisconnected, or OnExtensionDisconnected
        /// during an extension search, which releases it.
        /// </summary>
        public async Task DisconnectDevice(Guid id)
        {
            await AddSemaphore("DisconnectDevice");
            try
            {
                await _bluetoothService.DisconnectDevice(id);
            }
            catch
            {
                ReleaseSemaphore("DisconnectDevice");
            }
        }

        /// <summary>
        /// Skips the semaphore and does not await the service, so it can run while another
        /// operation holds the slot.
        /// </summary>
        public async Task DisconnectAll()
        {
            _bluetoothService.DisconnectAll();
        }

        /// <summary>
        /// Cancellation and read failure both return an empty string, so callers cannot tell them
        /// apart from the result.
        /// </summary>
        public async Task<string> ReadSerialNumber(Guid id)
        {
            await AddSemaphore("ReadSerialNumber");
            try
            {
                if (IsConnectionCancelled)
                {
                    return "";
                }

                try
                {
                    Logger.Write(Level.Debug, "BluetoothConnection - Read serial number");
                    var serialNumber = PackageReader.DisassembleSerialNumber(
                        await _bluetoothService.ReadSettingsCharacteristic(
                            GetConnectionProtocol(id),
                            id,
                            CharacteristicType.SerialNumber));
                    Logger.Write(Level.Debug, "BluetoothConnection - Serial number: " + serialNumber);
                    return serialNumber;
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
            finally
            {
                ReleaseSemaphore("ReadSerialNumber");
            }
        }

        /// <summary>
        /// Returns null when cancelled. Read or parse exceptions reach the caller after finally has
        /// released the slot.
        /// </summary>
        public async Task<DeviceInfo> ReadTimerType(Guid id)
        {
            await AddSemaphore("ReadTimerType");
            try
            {
                if (IsConnectionCancelled)
                {
                    return null;
                }

                var deviceInfo = PackageReader.DisassembleTimerInfo(
                    await _bluetoothService.ReadSettingsCharacteristic(
                        GetConnectionProtocol(id),
                        id,
                        CharacteristicType.FirmwareVersion));
                
                Logger.Write(Level.Debug, $"BluetoothConnection->ReadTimerType: Timer type: {deviceInfo}");
                return deviceInfo;
            }
            finally
            {
                ReleaseSemaphore("ReadTimerType");
            }
        }

        /// <summary>
        /// Reads the same FirmwareVersion characteristic as ReadTimerType and ReadEEPROMVersion;
        /// only the PackageReader method that parses the bytes differs.
        /// </summary>
        public async Task<string> ReadFirmwareVersion(Guid id)
        {
            await AddSemaphore("ReadFirmwareVersion");
            try
            {
                if (IsConnectionCancelled)
                {
                    return "";
                }

                Logger.Write(Level.Debug, "BluetoothConnection->ReadFirmwareVersion: Read firmware version");
                var version = PackageReader.DissassembleFirmwareVersion(
                    await _bluetoothService.ReadSettingsCharacteristic(
                        GetConnectionProtocol(id),
                        id,
                        CharacteristicType.FirmwareVersion));
                Logger.Write(Level.Debug, "BluetoothConnection->ReadFirmwareVersion: Firmware version: " + version);
                return version;
            }
            finally
            {
                ReleaseSemaphore("ReadFirmwareVersion");
            }

        }

        /// <summary>
        /// Also reads the FirmwareVersion characteristic, parsed with the EEPROM variant of the
        /// PackageReader methods.
        /// </summary>
        public async Task<string> ReadEEPROMVersion(Guid id)
        {
            await AddSemaphore("ReadEEPROMVersion");
            try
            {
                if (IsConnectionCancelled)
                {
                    return "";
                }

                Logger.Write(Level.Debug, "BluetoothConnection->ReadEEPROMVersion: Read EEPROM version");

                var version = PackageReader.DissassembleEEPROMVersion(
                    await _bluetoothService.ReadSettingsCharacteristic(
                        GetConnectionProtocol(id),
                        id, CharacteristicType.FirmwareVersion));
                Logger.Write(Level.Debug, "BluetoothConnection->ReadEEPROMVersion: EEPROM version: " + version);
                return version;
            }
            finally
            {
                ReleaseSemaphore("ReadEEPROMVersion");
            }
        }

        /// <summary>
        /// Returns false when cancelled; otherwise returns the result of the single time write.
        /// </summary>
        public async Task<bool> SendTime(Guid id, DateTime time)
        {
            await AddSemaphore("SendTime");
            try
            {
                if (IsConnectionCancelled)
                {
                    return false;
                }

                Logger.Write(Level.Info, "BluetoothConnection->SendTime: Send time: " + time.ToString());
                return await _bluetoothService.WriteCharacteristic(WriteCommandCreatorNew.Time(GetConnectionProtocol(id), id, time));
            }
            finally
            {
                ReleaseSemaphore("SendTime");
            }
        }

        /// <summary>
        /// Has no cancellation check, so it still reads after Cancel; read errors reach the caller.
        /// </summary>
        public async Task<DateTime> ReadTime(Guid id)
        {
            await AddSemaphore("ReadTime");
            try
            {
                Logger.Write(Level.Info, $"BluetoothConnection->ReadTime: Read time");
                var time = PackageReader.DisassembleTime(
                    await _bluetoothService.ReadSettingsCharacteristic(
                        GetConnectionProtocol(id),
                        id, CharacteristicType.RealTime));
                Logger.Write(Level.Info, $"BluetoothConnection->ReadTime: Time: {time}");
                return time;
            }
            finally
            {
                ReleaseSemaphore("ReadTime");
            }
        }
        
        /// <summary>
        /// The &amp;&amp; short-circuits: the counter is set to 0 only if selecting the channel
        /// succeeded. A failed channel write returns false with nothing reset.
        /// </summary>
        public async Task<bool> ResetServiceHourCounterActual(Guid id, int channelId)
        {
            await AddSemaphore("ResetServiceHourCounterActual");
            try
            {
                if(IsConnectionCancelled)
                {
                    return false;
                }

                Logger.Write(Level.Info, $"BluetoothConnection->ResetServiceHourCounterActual: Reset service hour counter actual value");

                return await _bluetoothService.WriteCharacteristic(WriteCommandCreatorNew.ChannelId(GetConnectionProtocol(id), id, channelId)) &&
                       await _bluetoothService.WriteCharacteristic(WriteCommandCreatorNew.ServiceHourCounterActual(GetConnectionProtocol(id), id, 0));
            }
            finally
            {
                ReleaseSemaphore("ResetServiceHourCounterActual");
            }
        }

        /// <summary>
        /// Unlike the actual-value reset, the channel-select result is not checked. The counter
        /// write goes ahead either way and only its result is returned.
        /// </summary>
        public async Task<bool> ResetServiceHourCounterTotal(Guid id, int channelId)
        {
            await AddSemaphore("ResetServiceHourCounterTotal");
            try
            {
                if (IsConnectionCancelled)
                {
                    return false;
                }

                Logger.Write(Level.Info, $"BluetoothConnection->ResetServiceHourCounterTotal: Reset service hour counter total value");
                await _bluetoothService.WriteCharacteristic(WriteCommandCreatorNew.ChannelId(GetConnectionProtocol(id), id, channelId));
                return await _bluetoothService.WriteCharacteristic(
                    WriteCommandCreatorNew.ServiceHourCounterTotal(GetConnectionProtocol(id), id, 0));
                

            }
            finally
            {
                ReleaseSemaphore("ResetServiceHourCounterTotal");
            }
        }
        
        /// <summary>
        /// The channel id write selects which channel the later state write applies to. delay (0 by
        /// default) is awaited between the two writes, and cancellation is checked before and after
        /// it.
        /// </summary>
        public async Task<bool> WriteChannelState(Guid id, int channelNr, ChannelStateType channelState, int delay = 0)
        {
            await AddSemaphore("WriteChannelState");
            try
            {
                if(IsConnectionCancelled)
                {
                    return false;
                }

                Logger.Write(Level.Info, $"BluetoothConnection->{nameof(WriteChannelState)}: {id} - {channelNr}");

                Logger.Write(Level.Info, $"BluetoothConnection->{nameof(WriteChannelState)}: write channel number {channelNr}");
                if (!await _bluetoothService.WriteCharacteristic(WriteCommandCreatorNew.ChannelId(GetConnectionProtocol(id), id, channelNr)))
                {
                    Logger.Write(Level.Info, $"BluetoothConnection->{nameof(WriteChannelState)}: writing channel state {channelState:G} failed");
                    return false;
                }
                    

                if(IsConnectionCancelled)
                {
                    return false;
                }
                await Task.Delay(delay);

                if (IsConnectionCancelled)
                {
                    return false;
                }

                Logger.Write(Level.Info, $"BluetoothConnection->{nameof(WriteChannelState)}: write channel state {channelState:G}");
                return await _bluetoothService.WriteCharacteristic(WriteCommandCreatorNew.ChannelState(GetConnectionProtocol(id), id, channelState));
            }
            finally
            {
                ReleaseSemaphore("WriteChannelState");
            }
        }
        
        /// <summary>
        /// Returns null when cancelled at any of the three checks, or when the state packet is
        /// null. The result of the channel-select write is not checked; the fixed 1 s wait comes
        /// before the read.
        /// </summary>
        public async Task<ChannelState> ReadChannelState(Guid id, int channelNr)
        {
            await AddSemaphore("ReadChannelState");
            try
            {
                if(IsConnectionCancelled)
                {
                    return null;
                }

                Logger.Write(Level.Info, $"BluetoothConnection->{nameof(ReadChannelState)}: {id} - {channelNr}");

                ChannelState channelState = null;

                Logger.Write(Level.Info, $"BluetoothConnection->{nameof(ReadChannelState)}: write channel number {channelNr}");
                await _bluetoothService.WriteCharacteristic(
                    WriteCommandCreatorNew.ChannelId(
                    GetConnectionProtocol(id), id, channelNr));

                if(IsConnectionCancelled)
                {
                    return null;
                }

                Logger.Write(Level.Info, $"BluetoothConnection->{nameof(ReadChannelState)}: Wait for channel to load data");
                await Task.Delay(1000); //Wait for the channel to load data

                if (IsConnectionCancelled)
                {
                    return null;
                }

                Logger.Write(Level.Info, $"BluetoothConnection->{nameof(ReadChannelState)}: Enough");
                var packet = await _bluetoothService.ReadSettingsCharacteristic(GetConnectionProtocol(id), id, CharacteristicType.ChannelState);

                if (packet != null)
                {
                    channelState = PackageReader.DisassembleChannelState(packet);
                    Logger.Write(Level.Info, $"BluetoothConnection->{nameof(ReadChannelState)}: read channel state {channelNr} = {channelState.Type}, relais = {channelState.Relais}");

                }
                else
                {
                    Logger.Write(Level.Info, $"BluetoothConnection->{nameof(ReadChannelState)}: channel state is null");
                }

                return channelState;
            }
            finally
            {
                ReleaseSemaphore("ReadChannelState");
            }
        }

        /// <summary>
        /// Uses a dedicated bootloader characteristic read, so no connection protocol is chosen
        /// here.
        /// </summary>
        public async Task<string> ReadBootloaderVersion(Guid id)
        {
            await AddSemaphore("ReadBootloaderVersion");
            try
            {
                if (IsConnectionCancelled)
                {
                    return "";
                }

                Logger.Write(Level.Info, $"BluetoothConnection->{nameof(ReadBootloaderVersion)}: {id}");
                var version = PackageReader.DisassembleBootloaderVersion(
                    await _bluetoothService.ReadBootloaderVersionCharacteristic(id));
                Logger.Write(Level.Info, "BluetoothConnection - Bootloader version: " + version);
                return version;

            }
            finally
            {
                ReleaseSemaphore("ReadBootloaderVersion");
            }

        }

        /// <summary>
        /// async void. The generated queue holds a direction command, a packet-count command and
        /// then the data commands. Off iOS, data goes in batches of up to 100 from WriteQueuePart,
        /// each next batch started by a packet-count notification. On iOS the whole remainder goes
        /// to the service, with progress through OnWriteProgress. The slot is released when this
        /// method returns, even though notification-driven batches may still follow.
        /// </summary>
        public async void SendTimerProgram(Guid id, ITimerProgram timerProgram)
        {
            await AddSemaphore("SendTimerProgram");
            try
            {
                Logger.Write(Level.Info, $"BluetoothConnection->{nameof(SendTimerProgram)}: {id}");

                _notifyAddress = id;

                _queue = QueueGeneratorNew.GenerateQueueTimerProgram(id, GetConnectionProtocol(id), timerProgram);
                if (_queue != null && _queue.Count > 0)
                {
                    Logger.Write(Level.Info, "BluetoothConnection - Write direction byte.");
                    var writeSuccess = false;
                    var directionCommand = _queue.Dequeue();
                    // The direction command is repeated until a write succeeds, with no retry
                    // limit, while the connection is neither cancelled nor lost.
                    do
                    {
                        writeSuccess = await _bluetoothService.WriteCharacteristic(directionCommand);

                    } while (writeSuccess == false && !IsConnectionCancelled && IsConnectedToDevice(id));

                    // Reached only when the loop stopped through cancellation or disconnection.
                    // The slot is still released in finally.
                    if (!writeSuccess)
                    {
                        return;
                    }

                    Logger.Write(Level.Info, "BluetoothConnection - Write packet count.");
                    // The result of the packet-count write is not checked before the data phase
                    // starts.
                    await _bluetoothService.WriteCharacteristic(_queue.Dequeue());
                    // Counts only the data commands. Example: a generated queue of 52 gives a
                    // total of 50 after the two leading commands are dequeued.
                    _totalWriteCommandsCount = _queue.Count;

                    _writtenCommandsCount = 0;
                    if (!ApplicationContext.Instance.IsPlatformIos())
                    {
                        _bluetoothService.CharacteristicValueChanged -= OnPacketCountValueChanged;
                        _bluetoothService.CharacteristicValueChanged += OnPacketCountValueChanged;

                        // If enabling notifications fails, no data commands are written and the
                        // method simply returns.
                        if (await _bluetoothService.EnableValueChanged(
                            id,
                            GetConnectionProtocol(id).MemoryService,
                            GetConnectionProtocol(id).GetCharacteristic(CharacteristicType.ProgramWriteCommand).UUID))
                        {
                            // The 500 ms pause lets notifications settle before the first batch.
                            // Later batches come only from OnPacketCountValueChanged.
                            await Task.Delay(500);
                            WriteQueuePart();
                        }
                    }
                    else
                    {
                        _bluetoothService.WriteProgress -= OnWriteProgress;
                        _bluetoothService.WriteProgress += OnWriteProgress;
                        await _bluetoothService.WriteCharacteristicQueue(_queue);
                    }



                }
            }
            finally
            {
                ReleaseSemaphore("SendTimerProgram");
            }
        }

        /// <summary>
        /// Switches the device to read direction, waits 500 ms, then reads the program.
        /// TimerProgramReceived is raised even when parsing gave null, so subscribers must handle a
        /// null program. Read exceptions skip the event and reach the caller.
        /// </summary>
        public async Task ReceiveTimerProgram(Guid id)
        {
            await AddSemaphore("ReceiveTimerProgram");
            try
            {
                Logger.Write(Level.Info, $"BluetoothConnection->{nameof(ReceiveTimerProgram)}: {id}");

                Logger.Write(Level.Info, $"BluetoothConnection - Write direction byte to 'Read'.");
                await _bluetoothService.WriteCharacteristic(
                    WriteCommandCreatorNew.Direction(
                        GetConnectionProtocol(id),
                        id,
                        AConnectionProtocol.DirectionRead,
                        new PackageCreator()));
                await Task.Delay(500);
                var timerProgram = await ReadTimerProgramAsync(id);

                if (timerProgram != null)
                {
                    Logger.Write(Level.Info, $"BluetoothConnection - Successfully received timer program");
                    Logger.Write(Level.Info, $"BluetoothConnection - SwitchingPrograms: {timerProgram.SwitchingPrograms.Count}");
                }
                else
                {
                    Logger.Write(Level.Error, $"BluetoothConnection - The timer program is corrupt. Receiving the timer program failed.");
                }

                if (TimerProgramReceived != null)
                {
                    Logger.Write(Level.Info, $"BluetoothConnection - Raise timer program received event");
                    TimerProgramReceived(this, new TimerProgramReceivedEventArgs(timerProgram));
                }
            }
            finally
            {
                ReleaseSemaphore("ReceiveTimerProgram");
            }
        }

        /// <summary>
        /// async void. The whole settings queue goes to the service's queue writer; progress is
        /// forwarded, and throttled, by OnWriteProgress.
        /// </summary>
        public async void SendTimerSettings(Guid id, ITimer timer)
        {
            await AddSemaphore("SendTimerSettings");
            try
            {
                _bluetoothService.WriteProgress -= OnWriteProgress;
                _bluetoothService.WriteProgress += OnWriteProgress;

                Logger.Write(Level.Info,  $"BluetoothConnection->{nameof(SendTimerSettings)}: {id}");
                await _bluetoothService.WriteCharacteristicQueue(
                    QueueGeneratorNew.GenerateQueueTimerSettings(
                        id,
                        GetConnectionProtocol(id),
                        timer));
            }
            finally
            {
                ReleaseSemaphore("SendTimerSettings");
            }
        }

        /// <summary>
        /// Turns on packet-count notifications and starts a WriteQueuePart batch before sending the
        /// combined settings-and-program queue through the service's queue writer. The returned
        /// bool is the queue writer's result.
        /// </summary>
        public async Task<bool> SendTimerData(Guid id, ITimer timer, ITimerProgram timerProgram)
        {
            await AddSemaphore("SendTimerData");
            try
            {

                _bluetoothService.CharacteristicValueChanged -= OnPacketCountValueChanged;
                _bluetoothService.CharacteristicValueChanged += OnPacketCountValueChanged;

                if (await _bluetoothService.EnableValueChanged(
                    id,
                    GetConnectionProtocol(id).MemoryService,
                    GetConnectionProtocol(id).GetCharacteristic(CharacteristicType.ProgramWriteCommand).UUID))
                {
                    await Task.Delay(500);
                    WriteQueuePart();//The timer is only writing if he recieves a packet count.
                }

                _bluetoothService.WriteProgress -= OnWriteProgress;
                _bluetoothService.WriteProgress += OnWriteProgress;

                Logger.Write(Level.Info, $"BluetoothConnection->{nameof(SendTimerData)}: {id}");
                var timerSettingsQueue = QueueGeneratorNew.GenerateQueueTimerSettings(id, GetConnectionProtocol(id), timer);
                // Passed to the queue writer together with the combined queue. Example: 12
                // settings commands give 14.
                var confirmedPackageCount = timerSettingsQueue.Count + 2;

                return await _bluetoothService.WriteCharacteristicQueue(
                    QueueGeneratorNew.GenerateQueueTimerData(
                        id,
                        GetConnectionProtocol(id),
                        timerSettingsQueue,
                        timerProgram),
                    confirmedPackageCount); 
            }
            finally
            {
                ReleaseSemaphore("SendTimerData");
            }
        }

        /// <summary>
        /// Takes no lock itself; ReadTimerSettingsAsync takes the slot.
        /// </summary>
        public async Task ReceiveTimerSettings(ITimer timer)
        {
            Logger.Write(Level.Info, $"BluetoothConnection->{nameof(ReceiveTimerSettings)}: {timer.Id}");
            await ReadTimerSettingsAsync(timer);
        }

        /// <summary>
        /// The progress handler is attached before the files are loaded and detached again if
        /// loading throws. The exception is then rethrown.
        /// </summary>
        public async Task<bool> InitFirmwareUpdateFile(string bleUpdateFilepath)
        {
            try
            {
                _firmwareUpdateservice.PacketReceiptConfirmed -= OnPacketReceiptConfirmed;
                _firmwareUpdateservice.PacketReceiptConfirmed += OnPacketReceiptConfirmed;
                return await _firmwareUpdateservice.InitializeUpdateFiles(bleUpdateFilepath, false);
            }
            catch (Exception)
            {
                _firmwareUpdateservice.PacketReceiptConfirmed -= OnPacketReceiptConfirmed;
                throw;
            }
        }

        public async Task<Guid> TryGetBootloader()
        {
            return await _firmwareUpdateservice.ConnectToBootloader();
        }

        public void SetAllowedPercentage(int percentage)
        {
            _firmwareUpdateservice.AllowedPercentage = percentage;
        }

        /// <summary>
        /// Expects update files already loaded by InitFirmwareUpdateFile. The attached handlers are
        /// removed by OnFirmwareUpdateComplete, OnFirmwareUpdateFailed, CleanUpFirmwareUpdate or
        /// the catch block below.
        /// </summary>
        public async Task StartDeviceFirmwareUpdate(Guid id, bool suspendProgress)
        {
            try
            {
                _firmwareUpdateservice.FirmwareUpdateComplete -= OnFirmwareUpdateComplete;
                _firmwareUpdateservice.FirmwareUpdateComplete += OnFirmwareUpdateComplete;

                _firmwareUpdateservice.FirmwareUpdateFailed += OnFirmwareUpdateFailed;
                Logger.Write(Level.Info, $"BluetoothConnection->StartDeviceFirmwareUpdate: Start firmware update");
                _firmwareUpdateservice.StartDeviceFirmwareUpdate(id, suspendProgress);
            }
            catch (Exception)
            {
                _firmwareUpdateservice.PacketReceiptConfirmed -= OnPacketReceiptConfirmed;
                _firmwareUpdateservice.FirmwareUpdateComplete -= OnFirmwareUpdateComplete;
                _firmwareUpdateservice.FirmwareUpdateFailed -= OnFirmwareUpdateFailed;
                throw;
            }
        }

        /// <summary>
        /// Loads the update files itself. The update starts only when loading returns true; on
        /// false no event is raised and the progress handler stays attached until cleanup.
        /// </summary>
        public async Task StartDeviceFirmwareUpdate(Guid id, string dfuFilePath, bool fromServer, bool timerInBootloader)
        {
            try
            {
                _firmwareUpdateservice.PacketReceiptConfirmed -= OnPacketReceiptConfirmed;
                _firmwareUpdateservice.PacketReceiptConfirmed += OnPacketReceiptConfirmed;

                Logger.Write(Level.Info, $"BluetoothConnection->StartDeviceFirmwareUpdate: Start firmware update");

                if (await _firmwareUpdateservice.InitializeUpdateFiles(dfuFilePath, fromServer))
                {
                    _firmwareUpdateservice.FirmwareUpdateComplete -= OnFirmwareUpdateComplete;
                    _firmwareUpdateservice.FirmwareUpdateComplete += OnFirmwareUpdateComplete;

                    _firmwareUpdateservice.FirmwareUpdateFailed += OnFirmwareUpdateFailed;

                    _firmwareUpdateservice.StartDeviceFirmwareUpdate(id, timerInBootloader, false);
                }
            }
            catch (Exception)
            {
                _firmwareUpdateservice.PacketReceiptConfirmed -= OnPacketReceiptConfirmed;
                _firmwareUpdateservice.FirmwareUpdateComplete -= OnFirmwareUpdateComplete;
                _firmwareUpdateservice.FirmwareUpdateFailed -= OnFirmwareUpdateFailed;
                throw;
            }
        }

        /// <summary>
        /// Detaching before CleanUp stops events from the finished or aborted update reaching this
        /// class's subscribers.
        /// </summary>
        public void CleanUpFirmwareUpdate()
        {
            Logger.Write(Level.Info, $"BluetoothConnection->CleanUpFirmwareUpdate: Clean firmware update");
            _firmwareUpdateservice.PacketReceiptConfirmed -= OnPacketReceiptConfirmed;
            _firmwareUpdateservice.FirmwareUpdateComplete -= OnFirmwareUpdateComplete;
            _firmwareUpdateservice.FirmwareUpdateFailed -= OnFirmwareUpdateFailed;
            _firmwareUpdateservice.CleanUp();
        }

        /// <summary>
        /// The update is cancelled before handlers are detached, and CleanUp runs last.
        /// </summary>
        public void CancelUpdate()
        {
            Logger.Write(Level.Info, $"BluetoothConnection->CancelUpdate: Cancel firmware update");
            _firmwareUpdateservice.Cancel();
            CleanUpFirmwareUpdate();
        }

        public void RestartDeviceAfterFirmwareUpdate()
        {
            _firmwareUpdateservice.RestartDevice();
        }

        /// <summary>
        /// Only protocols that define a RealTime characteristic get the time. The device's local
        /// DateTime.Now is sent through SendTime, which takes the slot.
        /// </summary>
        public async Task SynchronizeTime(Guid id)
        {
            if (GetConnectionProtocol(id).GetCharacteristic(CharacteristicType.RealTime) != null)
            {
                Logger.Write(Level.Info, $"BluetoothConnection->SynchronizeTime: Send current time - {DateTime.Now}");

                await SendTime(id, DateTime.Now);
            }
        }

        /// <summary>
        /// When cancelled, the id's string form stands in for the name.
        /// </summary>
        public async Task<string> ReadTimerName(Guid id)
        {
            await AddSemaphore("ReadTimerName");
            try
            {
                if (IsConnectionCancelled)
                {
                    return id.ToString();
                }

                Logger.Write(Level.Info, $"BluetoothConnection->ReadTimerName: {id}");
                var name = PackageReader.DisassembleDeviceName(
                    await _bluetoothService.ReadSettingsCharacteristic(
                        GetConnectionProtocol(id),
                        id,
                        CharacteristicType.Name));

                Logger.Write(Level.Info, $"BluetoothConnection->ReadTimerName: Timer name: {name}");
                return name;
            }
            finally
            {
                ReleaseSemaphore("ReadTimerName");
            }
        }

        /// <summary>
        /// Returns the first byte of the bootloader timer-type read, or 0 when cancelled.
        /// </summary>
        public async Task<int> FWUpdateReadTimerType(Guid id)
        {
            await AddSemaphore("FWUpdateReadTimerType");
            try
            {
                if (IsConnectionCancelled)
                {
                    return 0;
                }
                var timerTypeValue = await _bluetoothService.ReadBootloaderTimerTypeCharacteristic(id);
                return timerTypeValue[0];
            }
            finally
            {
                ReleaseSemaphore("FWUpdateReadTimerType");
            }
        }

        #endregion Methods

        #region Events
        /// <summary>
        /// Paired with RemoveDeviceConnectionEvents. TryFindExtensionsByDeviceId removes these
        /// handlers for the length of its search and calls this in its finally block to restore
        /// them.
        /// </summary>
        private void AddDeviceConnectionEvents()
        {
            _bluetoothService.DeviceDiscovered += OnDeviceDiscovered;
            _bluetoothService.DeviceDisconnected += OnDeviceDisconnected;
            _bluetoothService.AllDeviceDisconnected += OnAllDeviceDisconnected;
            _bluetoothService.ScanTimeoutElapsed += OnScanTimeoutElapsed;

            _bluetoothService.DeviceConnected += OnDeviceConnected;
            _bluetoothService.DeviceOffline += OnDeviceOffline;
            _bluetoothService.DeviceConnectionFailed += OnDeviceConnectionFailed;
        }

        private void RemoveDeviceConnectionEvents()
        {
            _bluetoothService.DeviceDiscovered -= OnDeviceDiscovered;
            _bluetoothService.DeviceDisconnected -= OnDeviceDisconnected;
            _bluetoothService.AllDeviceDisconnected -= OnAllDeviceDisconnected;
            _bluetoothService.ScanTimeoutElapsed -= OnScanTimeoutElapsed;

            _bluetoothService.DeviceConnected -= OnDeviceConnected;
            _bluetoothService.DeviceOffline -= OnDeviceOffline;
            _bluetoothService.DeviceConnectionFailed -= OnDeviceConnectionFailed;
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the failure event can
        /// arrive on a thread other than the caller's.
        /// </summary>
        private void OnStopWatchElapsed(object sender, ElapsedEventArgs e, Guid id)
        {
            _stopWatch.Elapsed -= _stopWatchElapsedHandler;
            _stopWatch.Stop();

            // The id is present only when OnDeviceConnected or OnExtensionConnected ran for it
            // after ConnectToDevice removed it.
            if (_connectedTimer.Contains(id))
            {
                return;
            }

            Logger.Write(Level.Info, $"BluetoothConnection->ConnectToDevice: Connection took more then 10 sec - {id}");
            // No device name is known at timeout, so the arguments carry an empty name and a zero
            // try count.
            TimerConnectionFailed?.Invoke(this, new DeviceConnectionEventArgs("", id, 0));
        }

        /// <summary>
        /// Matches by BluetoothAddress against discovery and changes the passed objects in place.
        /// Entries with no discovered match get Guid.Empty.
        /// </summary>
        private List<IExtension> AddIdToExtensions(List<IExtension> extensions)
        {
            foreach (var ext in extensions)
            {
                var discExt = _discoveredExtensions.FirstOrDefault(x => x.BluetoothAddress.Equals(ext.BluetoothAddress));
                ext.Id = discExt != null ? discExt.Id : Guid.Empty;
            }

            return extensions;
        }

        /// <summary>
        /// Entries without a native MAC are skipped. Discovered entries whose native MAC is null
        /// never match.
        /// </summary>
        private void TryFindExtensionsByNativeMac(List<IExtension> extensions)
        {
            foreach (var extension in extensions)
            {
                Logger.Write(Level.Verbose, $"BluetoothConnection->TryFindExtensionsByNativeMac: ext - {extension.NativeMac}");

                if (!string.IsNullOrEmpty(extension.NativeMac))
                {
                    Logger.Write(Level.Verbose, $"BluetoothConnection->TryFindExtensionsByNativeMac: Try match extensions by native mac - {extension.NativeMac}");

                    var knownExtension = _discoveredExtensions.FirstOrDefault(x => x.NativeMac?.Equals(extension.NativeMac) ?? false);

                    if (knownExtension != null)
                    {
                        Logger.Write(Level.Verbose, $"BluetoothConnection->TryFindExtensionsByNativeMac: Found matching extensions by native mac - {extension.NativeMac}");
                        extension.Id = knownExtension.Id;
                    }
                }
            }
        }

        /// <summary>
        /// True when no entry still has Guid.Empty. An empty list therefore counts as fully
        /// matched.
        /// </summary>
        private bool MatchedAllExtensions(List<IExtension> extensions)
        {
            if (extensions.Where(x => x.Id.Equals(Guid.Empty)).ToList().Count == 0)
            {
                Logger.Write(Level.Verbose, $"BluetoothConnection->MatchedAllExtensions: All extensions matched");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Looks only at discovered extensions without a native MAC. When one already knows its
        /// DeviceID, it is matched without connecting. Otherwise it is connected (waiting up to 3
        /// s), its DeviceID is read, and it is disconnected. Device handlers are swapped for the
        /// extension ones during the search, so connections made here raise none of the public
        /// connection events.
        /// </summary>
        private async Task TryFindExtensionsByDeviceId(List<IExtension> extensions)
        {
            try
            {
                RemoveDeviceConnectionEvents();
                _bluetoothService.DeviceConnected += OnExtensionConnected;
                _bluetoothService.DeviceDisconnected += OnExtensionDisconnected;
                _bluetoothService.DeviceConnectionFailed += OnExtensionConnectionFailed;

                foreach (var extension in _discoveredExtensions)
                {
                    if (extension.NativeMac == null)
                    {
                        Logger.Write(Level.Verbose, $"BluetoothConnection->TryFindExtensionsByDeviceId: Try match knowen extension - {extension.DeviceID}");

                        if (!string.IsNullOrEmpty(extension.DeviceID))
                        {
                            var matchExtension = extensions.FirstOrDefault(x => x.DeviceID.Equals(extension.DeviceID));
                            if (matchExtension != null)
                            {
                                // Already carrying this Id; nothing to change.
                                if (matchExtension.Id.Equals(extension.Id))
                                {
                                    continue;
                                }

                                Logger.Write(Level.Verbose, $"BluetoothConnection->TryFindExtensionsByDeviceId: Matched Extensions found {matchExtension.DeviceID}");
                                matchExtension.Id = extension.Id;
                                if (!MatchedAllExtensions(extensions))
                                {
                                    continue;
                                }

                                return;
                            }

                            continue;
                        }

                        // Cancellation is checked only before a new connect attempt, not while one
                        // is pending.
                        if (IsConnectionCancelled)
                        {
                            return;
                        }

                        try
                        {
                            // The slot is taken for each connect attempt and released in finally
                            // before disconnecting.
                            await AddSemaphore("TryFindExtensionsByDeviceId");
                            _taskCompletionSource = new TaskCompletionSource<bool>();

                            _bluetoothService.ConnectToDevice(extension.Id);

                            // Counts as success only if the completion source wins the race
                            // against the 3 s delay and was set to true by OnExtensionConnected.
                            if (await Task.WhenAny(_taskCompletionSource.Task, Task.Delay(3000)) == _taskCompletionSource.Task && _taskCompletionSource.Task.Result == true)
                            {
                                if (!IsConnectionCancelled)
                                {
                                    Logger.Write(Level.Verbose, $"BluetoothConnection->{nameof(TryFindExtensionsByDeviceId)}: Connected - {extension.Id}");

                                    if (!await UpdateExtensionid(extensions, extension))
                                    {
                                        continue;
                                    }

                                    if (!MatchedAllExtensions(extensions))
                                    {
                                        continue;
                                    }
                                    
                                    // Leaves the foreach once every extension is matched. The
                                    // inner finally still releases the slot and disconnects.
                                    break;
                                    
                                }
                            }
                            else
                            {
                                Logger.Write(Level.Error, $"BluetoothConnection->{nameof(TryFindExtensionsByDeviceId)}: Connection failed or timeout - Task result {_taskCompletionSource.Task.IsCompleted && _taskCompletionSource.Task.Result}");
                            }
                        }
                        finally
                        {
                            ReleaseSemaphore("TryFindExtensionsByDeviceId");
                            // DisconnectDevice takes the slot again. With the swapped handlers,
                            // OnExtensionDisconnected releases it when the disconnect event
                            // arrives.
                            await DisconnectDevice(extension.Id);
                        }




                    }
                }
            }
            finally
            {
                _bluetoothService.DeviceConnected -= OnExtensionConnected;
                _bluetoothService.DeviceDisconnected -= OnExtensionDisconnected;
                _bluetoothService.DeviceConnectionFailed -= OnExtensionConnectionFailed;

                AddDeviceConnectionEvents();
            }

        }

        /// <summary>
        /// During an extension search this only frees the slot left by DisconnectDevice; no
        /// disconnect event is raised to subscribers.
        /// </summary>
        private void OnExtensionDisconnected(object sender, DeviceDisconnectedEventArgs e)
        {
            ReleaseSemaphore("OnExtensionDisconnected");
        }

        /// <summary>
        /// Also records the id in _connectedTimer, so a pending ConnectToDevice timeout for the
        /// same id is not reported as failed.
        /// </summary>
        private void OnExtensionConnected(object sender, DeviceConnectedEventArgs e)
        {
            _connectedTimer.Add(e.Id);
            Logger.Write(Level.Info, $"BluetoothConnection->{nameof(OnExtensionConnected)}: {e.Id}");

            _taskCompletionSource?.TrySetResult(true);
        }

        private void OnExtensionConnectionFailed(object sender, DeviceConnectionEventArgs e)
        {
            Logger.Write(Level.Info, $"BluetoothConnection->{nameof(OnExtensionConnectionFailed)}: {e.Id}");
            _taskCompletionSource?.TrySetResult(false);
        }

        /// <summary>
        /// Always reads through the extension protocol. The DeviceID is stored on the discovered
        /// entry, so a later search can match it without connecting. Returns true only when a list
        /// entry received a new Id; a null read or an already equal Id gives false.
        /// </summary>
        private async Task<bool> UpdateExtensionid(List<IExtension> extensions, IExtension extension)
        {
            var data = await _bluetoothService.ReadSettingsCharacteristic(
                _extensionProtocol,
                extension.Id,
                CharacteristicType.DeviceId);

            if(data == null)
            {
                return false;
            }

            extension.DeviceID = PackageReader.DisassembleDeviceId(data);
            Logger.Write(Level.Info, "BluetoothConnection->UpdateExtensionid: DeviceId " + extension.DeviceID);
            var matchExtension = extensions.FirstOrDefault(x => x.DeviceID.Equals(extension.DeviceID));
            if (matchExtension != null)
            {
                if (!matchExtension.Id.Equals(extension.Id))
                {
                    Logger.Write(Level.Verbose, $"BluetoothConnection->UpdateExtensionid: Matched Id {extension.DeviceID}");

                    matchExtension.Id = extension.Id;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes up to 100 commands per call, counting each write whether or not it succeeded, and
        /// raises WriteProgress after each one. An empty queue with all commands counted ends the
        /// loop early. Example: 250 data commands go out as batches of 100, 100 and 50, each
        /// started by a matching packet-count notification.
        /// </summary>
        private async void WriteQueuePart()
        {
            _isWriting = true;

            for (int h = 0; h < 100; h++)
            {
                if (_queue != null && _queue.Count > 0)
                {
                    await _bluetoothService.WriteCharacteristic(_queue.Dequeue());
                    _writtenCommandsCount++;

                    if (WriteProgress != null)
                    {
                        Logger.Write(Level.Info, "BluetoothConnection - Write progress: "+_writtenCommandsCount + "/" + _totalWriteCommandsCount);
                        WriteProgress(this, new ProgressEventArgs(_totalWriteCommandsCount, _writtenCommandsCount));
                    }
                }
                else
                {
                    if(_writtenCommandsCount == _totalWriteCommandsCount)
                    {
                        Logger.Write(Level.Info, "BluetoothConnection - Finished writing.");
                        break;
                    }
                }
            }

            _isWriting = false;
        }

        /// <summary>
        /// Holds the slot for the whole read. The total is 9 fixed settings plus 3 reads per
        /// channel: 4 channels give 21. Progress moves from 0 to 9 over the fixed settings, then
        /// ReadChannelData continues it to the total. Exceptions skip TimerSettingsReceived and
        /// reach the caller.
        /// </summary>
        public async Task ReadTimerSettingsAsync(ITimer timer)
        {
            await AddSemaphore("ReadTimerSettingsAsync");
            try
            {
                var totalPackageCount = 9 + 3 * timer.TimerSettings.Channels.Count; //One is for the timer name, language, display light, time zone...
                UpdateReadProgress(totalPackageCount, 0);
                var packageCount = 0;

                //Timer name
                Logger.Write(Level.Info, $"BluetoothConnection->ReadTimerSettingsAsync: Read settings from device.");
                var packet = await _bluetoothService.ReadSettingsCharacteristic(
                    GetConnectionProtocol(timer.Id),
                    timer.Id,
                    CharacteristicType.Name);
                var name = PackageReader.DisassembleDeviceName(packet);

                // An unnamed device gets a generated name made of a fixed prefix, the timer type
                // name and the serial number.
                timer.Name = name == "Unknown Name" ? "Talento" + timer.TimerProperties.TimerTypeName + " " + timer.SerialNumber : name;

                // For this one OEM type, a name containing the given text is replaced by another
                // prefix, the type name and the last four characters of the serial number. An
                // empty serial number leaves the suffix empty.
                if (timer.TimerProperties.OemTimerType == OemTimerType.PeldadorTasu && timer.Name.Contains("Tasu"))
                {
                    var numberShort = string.IsNullOrEmpty(timer.SerialNumber) ? "" : timer.SerialNumber.Substring(timer.SerialNumber.Length - 4, 4);
                    timer.Name = "Gardevan" + timer.TimerProperties.TimerTypeName + " " + numberShort;
                }

                Logger.Write(Level.Info, "BluetoothConnection->ReadTimerSettingsAsync: Name: " + timer.Name);
                UpdateReadProgress(totalPackageCount, ++packageCount);
                //Language
                packet = await _bluetoothService.ReadSettingsCharacteristic(
                    GetConnectionProtocol(timer.Id),
                    timer.Id,
                    CharacteristicType.Language);
                timer.TimerSettings.Language = PackageReader.DisassembleLanguage(packet);
                Logger.Write(Level.Info, $"BluetoothConnection->ReadTimerSettingsAsync: Language: {timer.TimerSettings.Language.EnglishName}");
              
                UpdateReadProgress(totalPackageCount, ++packageCount);
                //DisplayLight
                packet = await _bluetoothService.ReadSettingsCharacteristic(
                    GetConnectionProtocol(timer.Id),
                    timer.Id,
                    CharacteristicType.DisplayLight);
                timer.TimerSettings.DisplayLight = PackageReader.DisassembleDisplaylight(packet);
                Logger.Write(Level.Info, $"BluetoothConnection->{nameof(ReadTimerSettingsAsync)}: DisplayLight: {timer.TimerSettings.DisplayLight}");

                UpdateReadProgress(totalPackageCount, ++packageCount);
                //DaylightSavingTime
                packet = await _bluetoothService.ReadSettingsCharacteristic(GetConnectionProtocol(timer.Id), timer.Id, CharacteristicType.SummerWinterTimeMode);
                timer.TimerSettings.DaylightSavingTime = PackageReader.DisassembleDaylightSavingTime(packet);
                Logger.Write(Level.Info, $"BluetoothConnection->{nameof(ReadTimerSettingsAsync)}: DaylightSavingTime: {timer.TimerSettings.DaylightSavingTime}");

                UpdateReadProgress(totalPackageCount, ++packageCount);
                //TimeZone
                packet = await _bluetoothService.ReadSettingsCharacteristic(GetConnectionProtocol(timer.Id), timer.Id, CharacteristicType.TimeZone);
                timer.TimerSettings.TimeZone = PackageReader.DisassembleTimeZone(packet);
                Logger.Write(Level.Info, $"BluetoothConnection->{nameof(ReadTimerSettingsAsync)}: TimeZone: {timer.TimerSettings.TimeZone}");

                UpdateReadProgress(totalPackageCount, ++packageCount);
                //Time24hMode
                packet = await _bluetoothService.ReadSettingsCharacteristic(GetConnectionProtocol(timer.Id), timer.Id, CharacteristicType.TimeMode24h);
                timer.TimerSettings.Time24hMode = PackageReader.DisassembleTimeFormat(packet);
                Logger.Write(Level.Info, $"BluetoothConnection->{nameof(ReadTimerSettingsAsync)}: Time24hMode: {timer.TimerSettings.Time24hMode}");

                UpdateReadProgress(totalPackageCount, ++packageCount);
                //FirstDayOfWeek
                packet = await _bluetoothService.ReadSettingsCharacteristic(GetConnectionProtocol(timer.Id), timer.Id, CharacteristicType.StartDayOfWeek);
                timer.TimerSettings.FirstDayOfWeek = PackageReader.DisassembleFirstDayOfWeek(packet);
                Logger.Write(Level.Info, $"BluetoothConnection->{nameof(ReadTimerSettingsAsync)}: FirstDayOfWeek: {timer.TimerSettings.FirstDayOfWeek}");

                UpdateReadProgress(totalPackageCount, ++packageCount);
                //Gps
                packet = await _bluetoothService.ReadSettingsCharacteristic(GetConnectionProtocol(timer.Id), timer.Id, CharacteristicType.Gps);
                timer.TimerSettings.Gps = PackageReader.DisassembleGps(packet);
                Logger.Write(Level.Info, $"BluetoothConnection->{nameof(ReadTimerSettingsAsync)}: Gps: Lat {timer.TimerSettings.Gps.Latitude} - Long {timer.TimerSettings.Gps.Longitude}");

                UpdateReadProgress(totalPackageCount, ++packageCount);
                //AstroCorrection
                packet = await _bluetoothService.ReadSettingsCharacteristic(GetConnectionProtocol(timer.Id), timer.Id, CharacteristicType.AstroCorrection);
                timer.TimerSettings.IsAstroActive = PackageReader.DisassembleAstroCorrection(packet);
                Logger.Write(Level.Info, $"BluetoothConnection->{nameof(ReadTimerSettingsAsync)}: AstroCorrection active: { timer.TimerSettings.IsAstroActive}");

                UpdateReadProgress(totalPackageCount, ++packageCount);
                //ChannelData
                await ReadChannelData(timer, totalPackageCount, packageCount);

                Logger.Write(Level.Info, "BluetoothConnection->ReadTimerSettingsAsync: Successfully read settings");
                TimerSettingsReceived?.Invoke(this, new TimerSettingsReceivedEventArgs(timer));
            }
            finally
            {
                ReleaseSemaphore("ReadTimerSettingsAsync");
            }
        }

        /// <summary>
        /// For each channel, ChannelNrWithOffset is written to select it, followed by a 400 ms wait
        /// so the three reads that follow return that channel's name and counters. packageCount is
        /// passed by value, so the caller's count is not changed.
        /// </summary>
        private async Task ReadChannelData(ITimer timer, int totalPackageCount, int packageCount)
        {
            Guid id = timer.Id;

            Logger.Write(Level.Info, $"BluetoothConnection->{nameof(ReadChannelData)}: {id}");

            foreach (var channel in timer.TimerSettings.Channels)
            {
                //Name
                Logger.Write(Level.Info, $"BluetoothConnection - Write channel id: {channel.ChannelNrWithOffset}");
                await _bluetoothService.WriteCharacteristic(
                    WriteCommandCreatorNew.ChannelId(
                    GetConnectionProtocol(id), id, channel.ChannelNrWithOffset));

                await Task.Delay(400);
                var data = await _bluetoothService.ReadSettingsCharacteristic(
                    GetConnectionProtocol(id),
                    id,
                    CharacteristicType.ChannelName);
                channel.Name = PackageReader.DisassembleChannelName(data);
                Logger.Write(Level.Info, $"BluetoothConnection - Channel: {channel.ChannelNrWithOffset} - ChannelName: {channel.Name}");
                UpdateReadProgress(totalPackageCount, ++packageCount);

                //ServiceHourCounterDesiredValue
                data = await _bluetoothService.ReadSettingsCharacteristic(
                    GetConnectionProtocol(id),
                    id,
                    CharacteristicType.ServiceHourCounter);
                channel.ServiceHourCounter = PackageReader.DisassembleServiceHourCounterValue(data);
                Logger.Write(Level.Info, $"BluetoothConnection - Channel: {channel.ChannelNrWithOffset} - ServiceHourCounterDesiredValue: {channel.ServiceHourCounter}");
                UpdateReadProgress(totalPackageCount, ++packageCount);

                //ActualRuntimeCounter
                data = await _bluetoothService.ReadSettingsCharacteristic(
                    GetConnectionProtocol(id),
                    id,
                    CharacteristicType.ActualRuntime);
                channel.ServiceHourCounterActual = PackageReader.DisassembleServiceHourCounterValue(data);
                Logger.Write(Level.Info, $"BluetoothConnection - Channel: {channel.ChannelNrWithOffset} - ServiceHourCounterActual: {channel.ServiceHourCounterActual}");
                UpdateReadProgress(totalPackageCount, ++packageCount);
            }
        }

        /// <summary>
        /// Reads the package count first, then that many ProgramReadCommand packets, queued in
        /// arrival order and parsed together at the end. A count of 0 hands an empty queue to the
        /// parser. Progress goes from 0 up to the count.
        /// </summary>
        private async Task<ITimerProgram> ReadTimerProgramAsync(Guid id)
        {
            var packageReader = new PackageReader();
            var data = await _bluetoothService.ReadMemoryCharacteristic(GetConnectionProtocol(id), id, CharacteristicType.ProgramTransferLength);
            var packageCount = packageReader.DisassemblePackageCount(data);
            UpdateReadProgress(packageCount, 0);

            var packageQueue = new Queue<ContentBufferReadPackage>();
            for (int i = 0; i < packageCount; i++)
            {
                data = await _bluetoothService.ReadMemoryCharacteristic(GetConnectionProtocol(id), id, CharacteristicType.ProgramReadCommand);

                packageQueue.Enqueue(packageReader.DisassembleContentBufferPackage(data));
                UpdateReadProgress(packageCount, i + 1);
            }

            return QueueParser.TimerProgramFromQueue(packageQueue);
        }

        /// <summary>
        /// Moves the flat channel list into place and empties the input as it goes: the first two
        /// channels go to the timer, then two to each extension in order. Example: six channels and
        /// two extensions give the timer 0 and 1, the first extension 2 and 3, and the second 4 and
        /// 5. Each extension needs two channels still left in the list.
        /// </summary>
        private void UpdateTimerAndExtensionChannels(ITimerSettings timerSettings, ObservableCollection<IChannel> channels)
        {
            var channelsTimer = new ObservableCollection<IChannel>();
            if (channels.Count != 0)
            {
                channelsTimer.Add(channels[0]);
                channels.RemoveAt(0);
            }
            if (channels.Count != 0)
            {
                channelsTimer.Add(channels[0]);
                channels.RemoveAt(0);
            }
            
            for (int i = 0; i < timerSettings.Extensions.Count; i++)
            {
                IChannelExtension extension = (IChannelExtension)timerSettings.Extensions[i];
                extension.Channels.Clear();
                extension.Channels.Add(channels[0]);
                channels.RemoveAt(0);
                extension.Channels.Add(channels[0]);
                channels.RemoveAt(0);
            }
            
            timerSettings.TimerChannels = channelsTimer;
        }

        /// <summary>
        /// With no subscriber, nothing is logged or raised.
        /// </summary>
        private void UpdateReadProgress(int totalPackageCount, int packageCount)
        {
            if (ReadProgress != null)
            {
                Logger.Write(Level.Info, $"BluetoothConnection->{nameof(UpdateReadProgress)}:  {packageCount} / {totalPackageCount}");
                ReadProgress(this, new ProgressEventArgs(totalPackageCount, packageCount));
            }
        }

        /// <summary>
        /// Ids found in _discoveredExtensions use the extension protocol; every other id, including
        /// ones never discovered, uses the timer protocol.
        /// </summary>
        private IConnectionProtocol GetConnectionProtocol(Guid id)
        {
            return IsExtensionByAddress(id) ? _extensionProtocol : (IConnectionProtocol)_timerProtocol;
        }

        private bool IsExtensionByAddress(Guid id)
        {
            return _discoveredExtensions.FirstOrDefault(x => x.Id.Equals(id)) != null;
        }

        /// <summary>
        /// A null service string counts as not an extension. A non-null string goes through
        /// Guid.Parse before the lookup.
        /// </summary>
        private bool IsExtensionByServiceUUID(string serviceUUID)
        {
            var extensions = TimerConnectionHelper.GetSupportedChannelExtensions(_extensionProtocol);
            return serviceUUID != null && extensions.Contains(Guid.Parse(serviceUUID));
        }

        /// <summary>
        /// The counter goes up before waiting, so its logged value counts callers that are waiting
        /// or holding the slot.
        /// </summary>
        private async Task AddSemaphore(string callingMethod)
        {
            _semaphoreCount++;
            Logger.Write(Level.Info, $"BluetoothConnection->{callingMethod}: Wait Semaphore | Waiting: {_semaphoreCount}");
            await _semaphore.WaitAsync();
        }

        /// <summary>
        /// A release is ignored when the slot is already free (CurrentCount not 0), so a second
        /// release for the same operation has no effect. For example, TryFindExtensionsByDeviceId
        /// releases in finally, and OnExtensionDisconnected releases again when the disconnect
        /// arrives. Any exception from Release is swallowed.
        /// </summary>
        private void ReleaseSemaphore(string callingMethod)
        {
            // Release happens only when the slot is taken (CurrentCount 0); the counter is lowered
            // either way once it is non-negative.
            if(_semaphoreCount >= 0)
            {
                try
                {
                    if (_semaphore.CurrentCount == 0)
                    {
                        _semaphore.Release();
                    }
                    Logger.Write(Level.Info, $"BluetoothConnection->{callingMethod}: Release Semaphore | Waiting: {_semaphoreCount}");
                    _semaphoreCount--;
                }
                catch (Exception)
                {
                }
             }
        }

        /// <summary>
        /// A byte value is always 0 to 255, so -1 cannot be confused with a real rotation count and
        /// signals that the read returned null.
        /// </summary>
        private async Task<int> ReadRotationCount(Guid id)
        {
            var rotationValue = await _bluetoothService.ReadSettingsCharacteristic(GetConnectionProtocol(id), id, CharacteristicType.PinReadCommand);

            if (rotationValue != null)
            {
                //0 = PinRequired Flag
                //1 = Rotation Count
                //2,3 = remaining tries
                return rotationValue[1];
            }

            return -1;
        }

        #endregion Events

        #region EventHandlers
        /// <summary>
        /// Devices are classified by advertised service UUID. Extensions are stored once per Id
        /// with their address, name and native MAC, timers once per Id, and the matching Discovered
        /// event is raised every time, repeats included.
        /// </summary>
        private void OnDeviceDiscovered(object sender, DeviceDiscoveredEventArgs e)
        {
            Logger.Write(Level.Info, $"BluetoothConnection->OnDeviceDiscovered: [Name: {e.DeviceName}, Address: {e.Address}, Service: {e.Service}]");

            if (IsExtensionByServiceUUID(e.Service))
            {
                if (!_discoveredExtensions.Any(x => x.Id.Equals(e.Id)))
                {
                    _discoveredExtensions.Add(new ChannelExtension(null) { Id = e.Id, BluetoothAddress = e.Address, BluetoothName = e.DeviceName, NativeMac = e.NativeMac});
                }
                ExtensionDiscovered?.Invoke(this, e);
            }
            else
            {
                if (!_discoveredTimer.Contains(e.Id))
                {
                    _discoveredTimer.Add(e.Id);
                }
                TimerDiscovered?.Invoke(this, e);
            }
        }

        /// <summary>
        /// async void. The id is recorded and the timeout stopped before the cancellation check, so
        /// a cancelled attempt is never reported as timed out. A device named TimerUpdate raises
        /// TimerConnected directly, and extensions raise ExtensionConnected. Timers first get their
        /// PIN characteristic read to choose between PinRequired, TimerConnected and, when the read
        /// returns null, TimerConnectionFailed plus stopping the scan.
        /// </summary>
        private async void OnDeviceConnected(object sender, DeviceConnectedEventArgs e)
        {
            _connectedTimer.Add(e.Id);
            Logger.Write(Level.Debug, $"BluetoothConnection->OnDeviceConnected: {e.Id} | {e.DeviceName}");
            _stopWatch.Elapsed -= _stopWatchElapsedHandler;
            _stopWatch.Stop();

            if (IsConnectionCancelled)
            {
                return;
            }

            if (e.DeviceName != "TimerUpdate")
            {
                if (IsExtensionByAddress(e.Id))
                {
                    Logger.Write(Level.Debug, "BluetoothConnection->OnDeviceConnected: " + e.Id + " | " + e.DeviceName + " extension connected");
                    ExtensionConnected?.Invoke(this, new DeviceConnectionEventArgs(e.DeviceName, e.Id, e.BluetoothAddress, 0, null, false));
                }
                else
                {
                    var data = await _bluetoothService.ReadSettingsCharacteristic(
                        GetConnectionProtocol(e.Id),
                        e.Id,
                        CharacteristicType.PinReadCommand);
                    
                    if (IsConnectionCancelled)
                    {
                        return;
                    }
                    
                    if (data != null)
                    {
                        var hasPins = false;
                        var tryCount = 0;
                        // Only answers longer than 4 bytes carry PIN details. Example: a 3-byte
                        // answer leaves hasPins false and a try count of 0, while a 6-byte answer
                        // takes the try count from byte 1.
                        if (data.Length > 4)
                        {
                            tryCount = data[1];
                            hasPins = true;
                        }

                        Logger.Write(Level.Debug, $"BluetoothConnection->OnDeviceConnected: Pin data {BitConverter.ToString(data)}");

                        if (data[0] == AConnectionProtocol.PinRequired)
                        {
                            Logger.Write(Level.Debug, $"BluetoothConnection->OnDeviceConnected: Raise encrypted pin required event.");
                            PinRequired?.Invoke(this, new DeviceConnectionEventArgs(e.DeviceName, e.Id, e.BluetoothAddress, tryCount, null, hasPins));
                            // A required PIN ends here; TimerConnected is raised later by
                            // OnPinValueChanged after ConfirmPin succeeds.
                            return;
                        }

                        if (IsConnectionCancelled)
                        {
                            return;
                        }

                        Logger.Write(Level.Debug, $"BluetoothConnection->OnDeviceConnected: {e.Id} | {e.DeviceName} timer connected");
                        TimerConnected?.Invoke(this, new DeviceConnectionEventArgs(e.DeviceName, e.Id, e.BluetoothAddress, tryCount, null, hasPins));
                    }
                    else
                    {
                        Logger.Write(Level.Debug, $"BluetoothConnection->OnDeviceConnected: {e.Id} | {e.DeviceName} data is null");
                        TimerConnectionFailed?.Invoke(this, new DeviceConnectionEventArgs(e.DeviceName, e.Id, e.BluetoothAddress, 0, null, false));
                        // Stopping the scan after a failed PIN read ends discovery as well as this
                        // connection attempt.
                        StopBluetoothScan();
                    }
                }
            }
            else
            {
                if (TimerConnected != null)
                {
                    Logger.Write(Level.Debug, $"BluetoothConnection->OnDeviceConnected: {e.Id} | {e.DeviceName} device connected");
                    TimerConnected.Invoke(this, new DeviceConnectionEventArgs(e.DeviceName, e.Id, e.BluetoothAddress, 0, null, false));
                }
            }
        }

        private void OnDeviceOffline(object sender, DeviceDisconnectedEventArgs e)
        {
            Logger.Write(Level.Debug, $"BluetoothConnection->OnDeviceOffline: {e.Address} | {e.DeviceName} device offline");
            TimerOffline?.Invoke(this, e);
        }

        /// <summary>
        /// Also frees the shared slot. Following ReleaseSemaphore, nothing is freed when the slot
        /// is already free.
        /// </summary>
        private void OnDeviceConnectionFailed(object sender, DeviceConnectionEventArgs e)
        {
            Logger.Write(Level.Info, $"BluetoothConnection->OnDeviceOffline: {e.Id} | {e.TimerName} connection failed");
            if (IsExtensionByAddress(e.Id))
            {
                ExtensionConnectionFailed?.Invoke(this, e);
            }
            else
            {
                TimerConnectionFailed?.Invoke(this, e);
            }
            ReleaseSemaphore("OnDeviceConnectionFailed");
        }

        /// <summary>
        /// This release is what ends the hold that DisconnectDevice keeps after a successful call.
        /// </summary>
        private void OnDeviceDisconnected(object sender, DeviceDisconnectedEventArgs e)
        {
            if (IsExtensionByAddress(e.Id))
            {
                ExtensionDisconnected?.Invoke(this, e);
            }
            else
            {
                TimerDisconnected?.Invoke(this, e);
            }
            ReleaseSemaphore("OnDeviceDisconnected");
        }

        private void OnAllDeviceDisconnected(object sender, EventArgs e)
        {
            AllDisconnected?.Invoke(this, e);
        }

        private void OnScanTimeoutElapsed(object sender, EventArgs e)
        {
            ScanTimeoutElapsed?.Invoke(this, e);
        }

        /// <summary>
        /// async void. Progress is forwarded first, then the handler waits in 50 ms steps, at most
        /// 1000 steps (about 50 s), while written commands exceed confirmed packages plus
        /// PROGRAMOVERHEAD. Example: 60 written and 30 confirmed gives 60 &gt; 54, so it waits. On
        /// the final progress it detaches itself.
        /// </summary>
        private async void OnWriteProgress(object sender, ProgressEventArgs e)
        {
            Logger.Write(Level.Debug, $"BluetoothConnection->{nameof(OnWriteProgress)}: {e.WrittenCommandsCount} / {e.TotalWriteCommandCount}");
            WriteProgress?.Invoke(this, e);

            var _counterLoop = 0;
            while (e.WrittenCommandsCount > _confirmedWrittenPackages + PROGRAMOVERHEAD && _counterLoop < 1000)
            {
                _counterLoop++;
                await Task.Delay(50);
            }

            if (e.TotalWriteCommandCount == e.WrittenCommandsCount)
            {
                Logger.Write(Level.Debug, "BluetoothConnection->OnWriteProgress: Done writing");
                _bluetoothService.WriteProgress -= OnWriteProgress;
            }
        }

        /// <summary>
        /// Only non-empty messages are logged; every receipt is forwarded as progress.
        /// </summary>
        private void OnPacketReceiptConfirmed(int sizeOfBytesSent, int totalFirmwareLength, string message, bool updateStopped)
        {
            if(message != null && message != string.Empty)
            {
                Logger.Write(Level.Debug, $"BluetoothConnection->OnPacketReceiptConfirmed: Packet receipt confirmed: {message}");
            }

            FirmwareUpdateProgress?.Invoke(this, new FirmwareUpdateProgressEventArgs(sizeOfBytesSent, totalFirmwareLength, message, updateStopped));
        }

        /// <summary>
        /// The complete and failed handlers both detach all three update handlers first, so after
        /// either one runs, no further events from that update reach subscribers until the handlers
        /// are attached again.
        /// </summary>
        private void OnFirmwareUpdateComplete(bool isComplete)
        {
            _firmwareUpdateservice.PacketReceiptConfirmed -= OnPacketReceiptConfirmed;
            _firmwareUpdateservice.FirmwareUpdateComplete -= OnFirmwareUpdateComplete;
            _firmwareUpdateservice.FirmwareUpdateFailed -= OnFirmwareUpdateFailed;

            FirmwareUpdateComplete?.Invoke(this, new FirmwareUpdateCompleteEventArgs(isComplete));
        }

        private void OnFirmwareUpdateFailed(bool isComplete)
        {
            _firmwareUpdateservice.PacketReceiptConfirmed -= OnPacketReceiptConfirmed;
            _firmwareUpdateservice.FirmwareUpdateComplete -= OnFirmwareUpdateComplete;
            _firmwareUpdateservice.FirmwareUpdateFailed -= OnFirmwareUpdateFailed;

            FirmwareUpdateFailed?.Invoke(this, new FirmwareUpdateCompleteEventArgs(isComplete));
        }

        /// <summary>
        /// async void. Every notification stores byte 0 as the confirmed count, but batches advance
        /// only for the timer protocol's ProgramWriteCommand UUID. The handler waits for a running
        /// batch, then starts the next one when bytes 0 and 1, read as an Int16 in machine byte
        /// order, equal the commands written. Example: a value of 300 arrives as bytes 0x2C 0x01,
        /// so 44 is stored and 300 is compared.
        /// </summary>
        private async void OnPacketCountValueChanged(object sender, GattValueUpdatedEventArgs e)
        {
            Logger.Write(Level.Info, "BluetoothConnection->OnPacketCountValueChanged: Value changed: " + e.CharacteristicUUID.ToString());
            Logger.Write(Level.Info, "BluetoothConnection->OnPacketCountValueChanged: Value: " + e.Value[0].ToString());

            _confirmedWrittenPackages = e.Value[0];
            if (e.CharacteristicUUID.Equals(_timerProtocol.GetCharacteristic(CharacteristicType.ProgramWriteCommand).UUID))
            {
                //This is post Tablet App Version 1.0.1, when the firmware has a bigger buffer and is able to receive more than one packet
                while (_isWriting)
                {
                    await Task.Delay(5);
                }

                if (BitConverter.ToInt16(e.Value, 0) == _writtenCommandsCount)
                {
                    WriteQueuePart();
                }
            }
        }

        /// <summary>
        /// Reacts only to the timer protocol's PinReadCommand UUID. Any other first byte leaves
        /// _tryPinHandlingAgain set, so the PIN method retries after its 3 s wait.
        /// </summary>
        private void OnPinValueChanged(object sender, GattValueUpdatedEventArgs e)
        {
            Logger.Write(Level.Info, $"BluetoothConnection->OnPinValueChanged: Value changed: {e.CharacteristicUUID}");

            if (e.CharacteristicUUID.Equals(_timerProtocol.GetCharacteristic(CharacteristicType.PinReadCommand).UUID))
            {
                // On success the retry loop ends, the handler unsubscribes and notifications are
                // turned off. TimerConnected follows only when the attempt came from ConfirmPin.
                if (e.Value[0] == AConnectionProtocol.PinSuccessful)
                {
                    _tryPinHandlingAgain = false;
                    PinSuccessful?.Invoke(this, new DeviceConnectionEventArgs(null, _notifyAddress, 0));
                    _bluetoothService.CharacteristicValueChanged -= OnPinValueChanged;
                    _bluetoothService.DisableValueChanged(
                        _notifyAddress,
                        GetConnectionProtocol(_notifyAddress).ConfigService,
                        GetConnectionProtocol(_notifyAddress).GetCharacteristic(CharacteristicType.PinReadCommand).UUID);

                    if (_confirmPin)
                    {
                        _confirmPin = false;
                        Logger.Write(Level.Debug, $"BluetoothConnection->{nameof(OnPinValueChanged)}: Raise connected event.");
                        TimerConnected?.Invoke(this, new DeviceConnectionEventArgs(null, _notifyAddress, 0, null, true));
                    }

                    return;
                }

                // On failure the retry loop ends and notifications are turned off. The handler
                // stays subscribed until the next PIN method detaches and reattaches it.
                if (e.Value[0] == AConnectionProtocol.PinFailed)
                {
                    _tryPinHandlingAgain = false;
                    Logger.Write(Level.Debug, $"BluetoothConnection->{nameof(OnPinValueChanged)}: Raise pin failed event.");
                    _bluetoothService.DisableValueChanged(
                        _notifyAddress,
                        GetConnectionProtocol(_notifyAddress).ConfigService,
                        GetConnectionProtocol(_notifyAddress).GetCharacteristic(CharacteristicType.PinReadCommand).UUID);
                    PinFailed?.Invoke(this, new DeviceConnectionEventArgs(null, _notifyAddress, 0));
                }

            }
        }

        #endregion EventHandlers
    }
}
