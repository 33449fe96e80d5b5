/*
 * Connects the app to timers and their channel extensions over Bluetooth LE, on top of an
 * IBluetoothLEService. It scans, connects, runs the PIN exchange, reads and writes settings,
 * channel states and switching programs, matches channel extensions to scanned addresses, and
 * forwards firmware update progress. The public read and write commands wait on one static
 * SemaphoreSlim through AddSemaphore and ReleaseSemaphore, so they run one at a time. Some
 * commands release it early and leave the outcome to service events such as OnDeviceConnected,
 * OnDeviceDisconnected and OnPinValueChanged, which raise this class's events. Initialize must run
 * first, and InitCancellation must run before any guarded command does work, because a missing
 * token counts as cancelled. Program uploads share _queue and the write counters between
 * SendTimerProgram, WriteQueuePart and OnPacketCountValueChanged, which paces batches by packet
 * count notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE.FirmwareUpdate;
using Welnodex.V16.Core.Base.Connection.Timer.Helper;
using Welnodex.V16.Core.Base.Helper;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Utils;
using Welnodex.V16.Core.Interfaces.Utils.Connection;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using ITimer = Welnodex.V16.Core.Interfaces.Devices.ITimer;

namespace Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE
{
    public class BluetoothConnection : ITimerConnection
    {
        /// <summary>
        /// Addresses that have reported a connection through OnDeviceConnected or
        /// OnExtensionConnected. ConnectToDevice removes its target address first, so the watchdog
        /// in OnStopWatchElapsed only counts a connection reported after the current request.
        /// </summary>
        private readonly List<string> _connectedTimer = new List<string>();
        /// <summary>
        /// One-shot connection watchdog. With AutoReset false it fires once, 10000 ms after
        /// ConnectToDevice starts it, unless OnDeviceConnected stops it first.
        /// </summary>
        private readonly System.Timers.Timer _stopWatch = new System.Timers.Timer { AutoReset = false, Interval = 10000 };
        /// <summary>
        /// The delegate is kept in a field because it captures the target address. Only this same
        /// instance can be detached again in OnStopWatchElapsed and OnDeviceConnected; a new lambda
        /// would not match on removal.
        /// </summary>
        private ElapsedEventHandler _stopWatchElapsedHandler;
        /// <summary>
        /// Semaphores do not stack. If a semaphore is released more times than it is acquired the semaphore
        /// count just stays at the max count. Therefore I implemented a counter to be able to release the semaphore when
        /// an exception is triggered.
        /// https://stackoverflow.com/questions/41416451/semaphore-in-c-sharp-with-multiple-releases
        /// </summary>
        private static readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Holds the number of outstanding AddSemaphore calls minus one, so it starts at -1. It is
        /// per instance while _semaphore is static and shared by every instance. Example: two
        /// callers waiting gives 1, two releases bring it back to -1, and a third release is then
        /// skipped by the &gt;= 0 guard in ReleaseSemaphore.
        /// </summary>
        private int _semaphoreCount = -1;

        public event EventHandler<DeviceDiscoveredEventArgs> TimerDiscovered;
        public event EventHandler<DeviceConnectionEventArgs> TimerConnected;
        public event EventHandler<DeviceConnectionEventArgs> TimerConnectionFailed;
        public event EventHandler<DeviceDisconnectedEventArgs> TimerDisconnected;
        public event EventHandler<DeviceDiscoveredEventArgs> ExtensionDiscovered;
        public event EventHandler<DeviceConnectionEventArgs> ExtensionConnected;
        public event EventHandler<DeviceConnectionEventArgs> ExtensionConnectionFailed;
        public event EventHandler<DeviceDisconnectedEventArgs> ExtensionDisconnected;
        public event EventHandler<EventArgs> AllDisconnected;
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

        /// <summary>
        /// Used by OnWriteProgress as the number of commands that may run ahead of confirmed
        /// packages. Example: with 100 packages confirmed, a progress report of 130 written
        /// commands waits, because 130 &gt; 100 + 24.
        /// </summary>
        private const int PROGRAMOVERHEAD = 24; // ProgramStart + PackageCount + HeaderString + empty packages until Program - Write in 0x400 Byte big chunks - 20 bytes packages

        private IBluetoothLEService _bluetoothService;
        /// <summary>
        /// Shared by every guarded command. It is null until InitCancellation runs, and
        /// IsConnectionCancelled treats null as cancelled.
        /// </summary>
        private CancellationTokenSource _cancellationToken;
        /// <summary>
        /// Set only by ConfirmPin. After a successful PIN answer, OnPinValueChanged raises
        /// TimerConnected for a confirmation, but not for a PIN change or removal.
        /// </summary>
        private bool _confirmPin;
        /// <summary>
        /// Extensions found while scanning, one entry per address. Membership here decides whether
        /// GetConnectionProtocol uses the extension protocol for an address.
        /// </summary>
        private List<IExtension> _discoveredExtensions;
        /// <summary>
        /// Timer addresses seen while scanning, each kept once.
        /// </summary>
        private List<string> _discoveredTimer;
        private ChannelExtensionConnectionProtocol _extensionProtocol;
        private FirmwareUpdateService _firmwareUpdateservice;
        /// <summary>
        /// Address that PIN events and program writes refer to. Each PIN call and each
        /// SendTimerProgram overwrites it, so events carry the address of the latest request.
        /// </summary>
        private string _notifyAddress;
        /// <summary>
        /// Remaining program write commands. SendTimerProgram fills it and dequeues the direction
        /// and packet count commands, and WriteQueuePart drains the rest in batches of up to 100.
        /// </summary>
        private Queue<ICharacteristicWriteCommand> _queue;
        /// <summary>
        /// Completed by OnExtensionConnected with true or by OnExtensionConnectionFailed with false
        /// while TryFindExtensionsByDeviceId waits for one probe connection.
        /// </summary>
        private TaskCompletionSource<bool> _taskCompletionSource;
        private TimerConnectionProtocol _timerProtocol;
        /// <summary>
        /// Number of commands left after the direction and packet count writes. WriteQueuePart
        /// compares _writtenCommandsCount with it to detect the end of the upload.
        /// </summary>
        private int _totalWriteCommandsCount;
        /// <summary>
        /// Set at the start of each PIN attempt and cleared by OnPinValueChanged when the timer
        /// answers success or failure, which ends the retry loop of the PIN methods.
        /// </summary>
        private bool _tryPinHandlingAgain;
        /// <summary>
        /// Commands written by WriteQueuePart so far. OnPacketCountValueChanged compares it with
        /// the device's packet count before it starts the next batch.
        /// </summary>
        private int _writtenCommandsCount;
        private int _writtenPackageCount;
        /// <summary>
        /// Latest packet count, taken from the first byte of a PackageCounter notification.
        /// OnWriteProgress compares the number of written commands with it.
        /// </summary>
        private int _confirmedWrittenPackages;
        /// <summary>
        /// True while WriteQueuePart runs a batch. OnPacketCountValueChanged waits until it clears
        /// before it starts the next batch.
        /// </summary>
        private bool _isWriting;

        /// <summary>
        /// Accepts any type. A value that is not an IBluetoothLEService leaves every field unset.
        /// Handlers are removed before they are added, so a repeated call with the same service
        /// does not subscribe twice. The discovered lists are replaced, which drops earlier scan
        /// results, and a new FirmwareUpdateService is bound to the service.
        /// </summary>
        public void Initialize<T>(T service)
        {
            _bluetoothService = service as IBluetoothLEService;
            if (_bluetoothService != null)
            {
                Logger.Write(Level.Dev,"BluetoothConnection - Initialze bluetooth service");
                RemoveDeviceConnectionEvents();
                AddDeviceConnectionEvents();
                _firmwareUpdateservice = new FirmwareUpdateService(_bluetoothService);
                _discoveredTimer = new List<string>();
                _discoveredExtensions = new List<IExtension>();
                _timerProtocol = ConnectionProtocolManager.TimerProtocol;
                _extensionProtocol = ConnectionProtocolManager.ChannelExtensionProtocol;
            }
        }

        /// <summary>
        /// Must run before any guarded command and again after Cancel, because a cancelled source
        /// stays cancelled. Until it runs, IsConnectionCancelled is true and guarded commands
        /// return their early value.
        /// </summary>
        public void InitCancellation()
        {
            _cancellationToken = new CancellationTokenSource();
        }

        /// <summary>
        /// Cancels the shared token, which makes every pending operation return early at its next
        /// IsConnectionCancelled check.
        /// </summary>
        public void Cancel()
        {
            // Before InitCancellation there is no source, and the call does nothing.
            if (_cancellationToken != null)
            {
                _cancellationToken.Cancel();
            }
        }

        public async Task<bool> IsConnectionEnabled()
        {
            var connectionEnabled = await _bluetoothService.IsBluetoothEnabled(); 
            Logger.Write(Level.Dev, string.Format("{0}->{1}: Connection enabled: {2}", nameof(BluetoothConnection), nameof(IsConnectionEnabled), connectionEnabled));
            return connectionEnabled;
        }

        /// <summary>
        /// A null token counts as cancelled, so guarded commands do nothing before
        /// InitCancellation.
        /// </summary>
        public bool IsConnectionCancelled => _cancellationToken == null || _cancellationToken.IsCancellationRequested;

        public bool CheckConnectionSupport()
        {
            // Starts as true but is replaced by the service's answer. A TypeLoadException from the
            // service call, meaning a required type could not be loaded, reports no support. Other
            // exceptions propagate to the caller.
            var support = true;
            try
            {
                support = _bluetoothService.CheckConnectionSupport();
            }
            catch (TypeLoadException)
            {
                support = false;
            }
            Logger.Write(Level.Dev, string.Format("{0}->{1}: Connection suported: {2}", nameof(BluetoothConnection), nameof(CheckConnectionSupport), support));
            return support;
        }

        /// <summary>
        /// Indicates if the defined timer / extension is connected.
        /// </summary>
        /// <param name="bluetoothAddress"></param>
        /// <returns></returns>
        public bool IsConnectedToDevice(string bluetoothAddress)
        {
            var connected = false;
            // A null or empty address reports false without asking the service.
            if (!string.IsNullOrEmpty(bluetoothAddress))
            {
                connected = _bluetoothService.IsConnectedTo(bluetoothAddress);
            }
            Logger.Write(Level.Dev, string.Format("{0}->{1}: {2} - {3}", nameof(BluetoothConnection),nameof(IsConnectedToDevice), bluetoothAddress,connected));
            return connected;
        }

        public void StartBluetoothScan()
        {
            // The scan filter is built from the devices supported by both the timer and the
            // extension protocol, so one scan finds timers and extensions.
            _bluetoothService.StartBluetoothScan(TimerConnectionHelper.GetSupportedDevices(_timerProtocol, _extensionProtocol));
            
        }

        public void StopBluetoothScan()
        {
            _bluetoothService.StopBluetoothScan();
        }

        /// <summary>
        /// Starts a connection without waiting for it. The semaphore is released as soon as the
        /// request is issued. OnDeviceConnected, OnDeviceConnectionFailed or the 10 s watchdog
        /// reports the result.
        /// </summary>
        public async Task ConnectToDevice(string bluetoothAddress)
        {
            await AddSemaphore(nameof(ConnectToDevice));
            try
            {
                // There is no finally in this method, so every path releases the semaphore itself,
                // including this early return on cancellation.
                if (IsConnectionCancelled)
                {
                    ReleaseSemaphore(nameof(ConnectToDevice));
                    return;
                }
                Logger.Write(Level.Dev, "BluetoothConnection->ConnectToDevice: " + bluetoothAddress);
                // Clears any earlier connection record for this address, so the watchdog only
                // counts a connection reported after this request.
                _connectedTimer.RemoveAll(x => x.Equals(bluetoothAddress));
                _bluetoothService.ConnectToDevice(bluetoothAddress);
                // A new handler is made for each call so that it captures this address. The field
                // is overwritten, and OnStopWatchElapsed and OnDeviceConnected detach the handler
                // stored there.
                _stopWatchElapsedHandler = (sender, e) => OnStopWatchElapsed(sender, e, bluetoothAddress);
                _stopWatch.Elapsed += _stopWatchElapsedHandler;
                _stopWatch.Start();
                // The semaphore is released as soon as the request is issued, so the next command
                // can run while the connection is still pending.
                ReleaseSemaphore(nameof(ConnectToDevice));
            }
            catch (Exception exception)
            {
                Logger.Write(Level.Error, string.Format("{0}->{1}: {2}", nameof(BluetoothConnection), nameof(ConnectToDevice), exception));
                ReleaseSemaphore(nameof(ConnectToDevice));
            }
        }

        /// <summary>
        /// Returns a list of all local extensions. If an error occured an empty list is returned.
        /// </summary>
        /// <param name="bluetoothAddress"></param>
        /// <returns></returns>
        public async Task<List<IExtension>> ReadTimerExtensions(string bluetoothAddress)
        {
            await AddSemaphore(nameof(ReadTimerExtensions));
            try
            {
                if (IsConnectionCancelled)
                {
                    // A cancelled call returns null, while a read error returns an empty list, so
                    // callers must handle both cases.
                    return null;
                }
                List<IExtension> extensions = null;
                try
                {
                    extensions = PackageReader.DisassembleTimerExtensions(await _bluetoothService.ReadSettingsCharacteristic(GetConnectionProtocol(bluetoothAddress), bluetoothAddress, CharacteristicType.AvailableChannels));
                    // The log reports two channels for each extension read.
                    Logger.Write(Level.Dev, string.Format("{0}->{1}: Available channels {2}", nameof(BluetoothConnection), nameof(ReadTimerExtensions), extensions.Count * 2));
                }
                catch (Exception exception)
                {
                    Logger.Write(Level.Dev, string.Format("{0}->{1}: Available channels error {2}", nameof(BluetoothConnection), nameof(ReadTimerExtensions), exception));
                    return new List<IExtension>();
                }
                return extensions;
            }
            finally
            {
                ReleaseSemaphore(nameof(ReadTimerExtensions));
            }
        }

        /// <summary>
        /// Compares the local extension with all discovered extensions. If there is a match by native mac the bluetooth
        /// address is set. If not a device Id compare is being executed. Returns true if all extensions could be matched.
        /// This method uses the bluetooth connection to connect to the extensions. The current device connection has to be 
        /// terminated. Otherwise Android will terminate this connection after 4s of "radio silence".
        /// https://stackoverflow.com/questions/48056587/why-is-bluetooth-connection-after-30-seconds-of-periperal-inactivity
        /// </summary>
        /// <param name="extensions"></param>
        /// <returns></returns>
        public async Task<bool> TryFindExtensions(List<IExtension> extensions)
        {
            // Returns false when there are no scanned extensions or no local extensions, and
            // leaves the local addresses unchanged.
            if (_discoveredExtensions == null || _discoveredExtensions.Count == 0  || extensions == null || extensions.Count == 0)
            {
                return false;
            }
            foreach (var extension in extensions)
            {
                // Every address is blanked first. MatchedAllExtensions looks for "", so an
                // extension counts as matched only if this run assigned it an address.
                extension.BluetoothAddress = "";
            }
            // The native MAC match needs no connection, so it runs first. Connecting by device ID
            // is used only for extensions still left unmatched.
            TryFindExtensionsByNativeMac(extensions);

            if (MatchedAllExtensions(extensions))
            {
                return true;
            }
      
            if (IsConnectionCancelled)
            {
                return false;
            }
            // Connects to each scanned extension that has no native MAC, reads its device ID and
            // assigns addresses. See TryFindExtensionsByDeviceId.
            await TryFindExtensionsByDeviceId(extensions);

            return MatchedAllExtensions(extensions);
        }

        /// <summary>
        /// Makes up to five attempts, 3 s apart. The loop ends after five attempts, on
        /// cancellation, on a failed rotation count read, or when OnPinValueChanged clears
        /// _tryPinHandlingAgain. The method is async void, so callers learn the outcome only from
        /// PinSuccessful, PinFailed or TimerConnected.
        /// </summary>
        public async void ConfirmPin(string bluetoothAddress, string pin, bool isPinEncrypted, string nativeMac = null)
        {
            var tryCount = 0;
            do
            {
                // Reset at the start of each attempt, so only an answer that arrives during or
                // after this attempt stops the retries.
                _tryPinHandlingAgain = true;
                await AddSemaphore(nameof(ConfirmPin));
                try
                {
                    if (IsConnectionCancelled)
                    {
                        // Break leaves the loop but still runs the finally block, which releases
                        // the semaphore. The 3 s delay is skipped.
                        break;
                    }
                    // The rotation count from the Pin characteristic goes into the PIN command. -1
                    // means the read returned null, and the attempts stop.
                    var rotationCount = await ReadRotationCount(bluetoothAddress);
                    if (rotationCount == -1)
                    {
                        break;
                    }
                    // Removing the handler before adding it keeps exactly one subscription, no
                    // matter how many attempts run.
                    _bluetoothService.CharacteristicValueChanged -= OnPinValueChanged;
                    _bluetoothService.CharacteristicValueChanged += OnPinValueChanged;
                    Logger.Write(Level.Dev, "BluetoothConnection->ConfirmPin: Confirm pin");
                    // Notifications must be enabled before the write, because the timer answers
                    // through a Pin characteristic notification, which OnPinValueChanged handles.
                    var valueChangedSet = await _bluetoothService.EnableValueChanged(
                        bluetoothAddress,
                        GetConnectionProtocol(bluetoothAddress).ConfigService,
                        GetConnectionProtocol(bluetoothAddress).GetCharacteristic(CharacteristicType.Pin)
                            .UUID);
                    if (valueChangedSet)
                    {
                        _notifyAddress = bluetoothAddress;
                        // Marks the request as a confirmation, so that OnPinValueChanged also
                        // raises TimerConnected on success.
                        _confirmPin = true;
                        await _bluetoothService.WriteCharacteristic(WriteCommandCreator.ConfirmPin(
                            GetConnectionProtocol(bluetoothAddress), bluetoothAddress, pin, rotationCount, isPinEncrypted,
                            nativeMac));
                    }
                    else
                    {
                        // Without notifications no answer can arrive. The handler is removed, and
                        // the next attempt starts after the delay.
                        _bluetoothService.CharacteristicValueChanged -= OnPinValueChanged;
                        Logger.Write(Level.Dev, "BluetoothConnection->ConfirmPin: Notify failed");
                    }
                }
                finally
                {
                    ReleaseSemaphore(nameof(ConfirmPin));
                }
                // Gives the timer 3 s to answer before the loop condition checks
                // _tryPinHandlingAgain. The delay runs after the last attempt too.
                await Task.Delay(3000);
            } while (++tryCount < 5 && _tryPinHandlingAgain);
        }

        /// <summary>
        /// Uses the same retry and notification scheme as ConfirmPin, with the old and new PIN in
        /// one command. _confirmPin is not set, so success raises PinSuccessful only and not
        /// TimerConnected.
        /// </summary>
        public async void ChangePin(string bluetoothAddress, string newPin, string oldPin, string nativeMac = null)
        {
            var tryCount = 0;
            do
            {
                _tryPinHandlingAgain = true;
                await AddSemaphore(nameof(ChangePin));
                try
                {
                    if (IsConnectionCancelled)
                    {
                        break;
                    }
                    // A rotation count of -1 means the Pin characteristic read returned null, and
                    // no further attempt is made.
                    var rotationCount = await ReadRotationCount(bluetoothAddress);
                    if (rotationCount == -1)
                    {
                        break;
                    }
                    _bluetoothService.CharacteristicValueChanged -= OnPinValueChanged;
                    _bluetoothService.CharacteristicValueChanged += OnPinValueChanged;
                    Logger.Write(Level.Dev, "BluetoothConnection->ChangePin: Change pin");
                    var valueChangedSet = await _bluetoothService.EnableValueChanged(
                        bluetoothAddress,
                        GetConnectionProtocol(bluetoothAddress).ConfigService,
                        GetConnectionProtocol(bluetoothAddress).GetCharacteristic(CharacteristicType.Pin).UUID);
                    if (valueChangedSet)
                    {
                        _notifyAddress = bluetoothAddress;
                        await _bluetoothService.WriteCharacteristic(WriteCommandCreator.ChangePin(
                            GetConnectionProtocol(bluetoothAddress), bluetoothAddress, newPin, oldPin, rotationCount, nativeMac));
                    }
                    else
                    {
                        _bluetoothService.CharacteristicValueChanged -= OnPinValueChanged;
                        Logger.Write(Level.Dev, "BluetoothConnection->ChangePin: Notify failed");
                    }
                }
                finally
                {
                    ReleaseSemaphore(nameof(ChangePin));
                }
                // The loop continues only while no success or failure answer has cleared
                // _tryPinHandlingAgain, with at most five attempts.
                await Task.Delay(3000);
            } while (++tryCount < 5 && _tryPinHandlingAgain);
        }

        /// <summary>
        /// Uses the same retry and notification scheme as ConfirmPin, with a removal command.
        /// Success raises PinSuccessful only.
        /// </summary>
        public async void RemovePin(string bluetoothAddress, string pin, string nativeMac = null)
        {
            var tryCount = 0;
            do
            {
                _tryPinHandlingAgain = true;
                await AddSemaphore(nameof(RemovePin));
                try
                {
                    if (IsConnectionCancelled)
                    {
                        break;
                    }
                    // The rotation count read comes first. -1 ends the attempts, and the finally
                    // block still releases the semaphore.
                    var rotationCount = await ReadRotationCount(bluetoothAddress);
                    if (rotationCount == -1)
                    {
                        break;
                    }
                    _bluetoothService.CharacteristicValueChanged -= OnPinValueChanged;
                    _bluetoothService.CharacteristicValueChanged += OnPinValueChanged;
                    Logger.Write(Level.Dev, "BluetoothConnection->ConfirmPin: Remove pin");
                    var valueChangedSet = await _bluetoothService.EnableValueChanged(
                        bluetoothAddress,
                        GetConnectionProtocol(bluetoothAddress).ConfigService,
                        GetConnectionProtocol(bluetoothAddress).GetCharacteristic(CharacteristicType.Pin)
                            .UUID);
                    if (valueChangedSet)
                    {
                        _notifyAddress = bluetoothAddress;
                        await _bluetoothService.WriteCharacteristic(WriteCommandCreator.RemovePin(
                            GetConnectionProtocol(bluetoothAddress), bluetoothAddress, pin, rotationCount, nativeMac));
                    }
                    else
                    {
                        _bluetoothService.CharacteristicValueChanged -= OnPinValueChanged;
                        Logger.Write(Level.Dev, "BluetoothConnection->ConfirmPin: Notify failed");
                    }
                }
                finally
                {
                    ReleaseSemaphore(nameof(RemovePin));
                }
                await Task.Delay(3000);
            } while (++tryCount < 5 && _tryPinHandlingAgain);
        }

        /// <summary>
        /// The semaphore taken here is normally released by OnDeviceDisconnected, or by
        /// OnExtensionDisconnected during extension probing, when the service reports the
        /// disconnect. The catch releases it only when the disconnect call throws. The method is
        /// async void, so callers do not wait for it.
        /// </summary>
        public async void DisconnectDevice(string bluetoothAddress)
        {
            await AddSemaphore(nameof(DisconnectDevice));
            try
            {
                _bluetoothService.DisconnectDevice(bluetoothAddress);
            }
            catch
            {
                ReleaseSemaphore(nameof(DisconnectDevice));
            }
        }

        public void DisconnectAll()
        {
            // Does not take the semaphore and returns without waiting for any disconnect event.
            _bluetoothService.DisconnectAll();
        }

        public async Task<string> ReadSerialNumber(string bluetoothAddress)
        {
            await AddSemaphore(nameof(ReadSerialNumber));
            try
            {
                // Both a cancelled call and a failed read or parse return an empty string.
                if (IsConnectionCancelled)
                {
                    return "";
                }
                try
                {
                    Logger.Write(Level.Dev, "BluetoothConnection - Read serial number");
                    var serialNumber =
                        PackageReader.DisassembleSerialNumber(await _bluetoothService.ReadSettingsCharacteristic(
                            GetConnectionProtocol(bluetoothAddress), bluetoothAddress, CharacteristicType.SerialNumber));
                    Logger.Write(Level.Dev, "BluetoothConnection - Serial number: " + serialNumber);
                    return serialNumber;
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
            finally
            {
                ReleaseSemaphore(nameof(ReadSerialNumber));
            }
        }

        /// <summary>
        /// Returns null when cancelled. Read or parse errors propagate after the finally block has
        /// released the semaphore.
        /// </summary>
        public async Task<DeviceInfo> ReadTimerType(string bluetoothAddress)
        {
            await AddSemaphore(nameof(ReadTimerType));
            try
            {
                if (IsConnectionCancelled)
                {
                    return null;
                }
                // ReadFirmwareVersion and ReadEEPROMVersion read the same VersionEEPROMType
                // characteristic. Each of the three methods parses another part of it and reads it
                // again.
                var deviceInfo = PackageReader.DisassembleTimerInfo(await _bluetoothService.ReadSettingsCharacteristic(
                    GetConnectionProtocol(bluetoothAddress), bluetoothAddress, CharacteristicType.VersionEEPROMType));
                Logger.Write(Level.Dev, string.Format("{0}->{1}: Timer type: {2}", nameof(BluetoothConnection), nameof(ReadTimerType), deviceInfo));
                return deviceInfo;
            }
            finally
            {
                ReleaseSemaphore(nameof(ReadTimerType));
            }
        }

        public async Task<string> ReadFirmwareVersion(string bluetoothAddress)
        {
            await AddSemaphore(nameof(ReadFirmwareVersion));
            try
            {
                if (IsConnectionCancelled)
                {
                    return "";
                }
                Logger.Write(Level.Dev, "BluetoothConnection->ReadFirmwareVersion: Read firmware version");
                // Parses the firmware version from the same characteristic that ReadTimerType and
                // ReadEEPROMVersion read.
                var firmwareVersion =
                    PackageReader.DissassembleFirmwareVersion(await _bluetoothService.ReadSettingsCharacteristic(
                        GetConnectionProtocol(bluetoothAddress), bluetoothAddress, CharacteristicType.VersionEEPROMType));
                Logger.Write(Level.Dev, "BluetoothConnection->ReadFirmwareVersion: Firmware version: " + firmwareVersion);
                return firmwareVersion;
            }
            finally
            {
                ReleaseSemaphore(nameof(ReadFirmwareVersion));
            }
        }

        public async Task<string> ReadEEPROMVersion(string bluetoothAddress)
        {
            await AddSemaphore(nameof(ReadEEPROMVersion));
            try
            {
                if (IsConnectionCancelled)
                {
                    return "";
                }
                Logger.Write(Level.Dev, "BluetoothConnection->ReadEEPROMVersion: Read EEPROM version");
                // Parses the EEPROM version from the shared VersionEEPROMType characteristic, with
                // one more read of it.
                var eepromVersion =
                    PackageReader.DissassembleEEPROMVersion(await _bluetoothService.ReadSettingsCharacteristic(
                        GetConnectionProtocol(bluetoothAddress), bluetoothAddress, CharacteristicType.VersionEEPROMType));
                Logger.Write(Level.Dev, "BluetoothConnection->ReadEEPROMVersion: EEPROM version: " + eepromVersion);
                return eepromVersion;
            }
            finally
            {
                ReleaseSemaphore(nameof(ReadEEPROMVersion));
            }
        }

        public async Task<bool> SendTime(string bluetoothAddress, DateTime time)
        {

            await AddSemaphore(nameof(SendTime));
            try
            {
                if (IsConnectionCancelled)
                {
                    return false;
                }
                Logger.Write(Level.Dev, "BluetoothConnection->SendTime: Send time: " + time.ToString());
                // Returns the result of the single write. A cancelled call returns false without
                // writing.
                return
                    await _bluetoothService.WriteCharacteristic(WriteCommandCreator.Time(
                        GetConnectionProtocol(bluetoothAddress), bluetoothAddress, time));
            }
            finally
            {
                ReleaseSemaphore(nameof(SendTime));
            }
        }

        public async Task<DateTime> ReadTime(string bluetoothAddress)
        {

            await AddSemaphore(nameof(ReadTime));
            try
            {
                Logger.Write(Level.Dev, "BluetoothConnection->ReadTime: Read time");
                // Reads the Time characteristic and parses it into a DateTime.
                var time =
                    PackageReader.DisassembleTime(await _bluetoothService.ReadSettingsCharacteristic(
                        GetConnectionProtocol(bluetoothAddress), bluetoothAddress, CharacteristicType.Time));
                Logger.Write(Level.Dev, "BluetoothConnection->ReadTime: Time: " + time.ToString());
                return time;
            }
            finally
            {
                ReleaseSemaphore(nameof(ReadTime));
            }
        }

        public async Task<bool> ResetServiceHourCounterActual(string bluetoothAddress, int channelId)
        {
            await AddSemaphore(nameof(ResetServiceHourCounterActual));
            try
            {
                if (IsConnectionCancelled)
                {
                    return false;
                }
                Logger.Write(Level.Dev, "BluetoothConnection->ResetServiceHourCounterActual: Reset service hour counter actual value");
                // The channel ID write selects the channel on the timer, then the counter value 0
                // is written for it. Because of &&, the reset is skipped and false is returned
                // when the selection write fails.
                return
                    await _bluetoothService.WriteCharacteristic(
                        WriteCommandCreator.ChannelId(GetConnectionProtocol(bluetoothAddress), bluetoothAddress,
                            channelId)) &&
                    await
                        _bluetoothService.WriteCharacteristic(
                            WriteCommandCreator.ServiceHourCounterActual(
                                GetConnectionProtocol(bluetoothAddress), bluetoothAddress, 0));
            }
            finally
            {
                ReleaseSemaphore(nameof(ResetServiceHourCounterActual));
            }
        }

        public async Task<bool> ResetServiceHourCounterTotal(string bluetoothAddress, int channelId)
        {
            await AddSemaphore(nameof(ResetServiceHourCounterTotal));
            try
            {
                if (IsConnectionCancelled)
                {
                    return false;
                }
                Logger.Write(Level.Dev, "BluetoothConnection->ResetServiceHourCounterTotal: Reset service hour counter total value");
                // The selection result is not checked here. Only the result of the counter write
                // is returned.
                await _bluetoothService.WriteCharacteristic(WriteCommandCreator.ChannelId(GetConnectionProtocol(bluetoothAddress), bluetoothAddress,
                                channelId));
                return
                    await
                        _bluetoothService.WriteCharacteristic(
                            WriteCommandCreator.ServiceHourCounterTotal(
                                GetConnectionProtocol(bluetoothAddress), bluetoothAddress, 0));
            }
            finally
            {
                ReleaseSemaphore(nameof(ResetServiceHourCounterTotal));
            }
        }

        /// <summary>
        /// The channel selection must succeed before the state is written. Delay, in milliseconds
        /// and 0 by default, separates the two writes. Cancellation is checked on both sides of the
        /// delay, so a cancel during a long delay skips the state write.
        /// </summary>
        public async Task<bool> WriteChannelState(string bluetoothAddress, int channelNr,
            ChannelStateType channelState, int delay=0)
        {
            await AddSemaphore(nameof(WriteChannelState));
            try
            {
                if (IsConnectionCancelled)
                {
                    return false;
                }
                Logger.Write(Level.Dev, string.Format("{0}->{1}: {2} - {3}", nameof(BluetoothConnection), nameof(WriteChannelState), bluetoothAddress, channelNr));
                Logger.Write(Level.Dev, string.Format("{0}->{1}: write channel number {2}", nameof(BluetoothConnection), nameof(WriteChannelState), channelNr));
                if (!await _bluetoothService.WriteCharacteristic(WriteCommandCreator.ChannelId(GetConnectionProtocol(bluetoothAddress), bluetoothAddress,channelNr)))
                {
                    Logger.Write(Level.Dev, string.Format("{0}->{1}: writing channel state {2:G} failed", nameof(BluetoothConnection), nameof(WriteChannelState), channelState));
                    return false;
                }
                if (IsConnectionCancelled)
                {
                    return false;
                }
                await Task.Delay(delay);
                if (IsConnectionCancelled)
                {
                    return false;
                }
                Logger.Write(Level.Dev, string.Format("{0}->{1}: write channel state {2:G}", nameof(BluetoothConnection),nameof(WriteChannelState), channelState));
                return
                    await _bluetoothService.WriteCharacteristic(
                        WriteCommandCreator.ChannelState(GetConnectionProtocol(bluetoothAddress), bluetoothAddress,
                            channelState));
            }
            finally
            {
                ReleaseSemaphore(nameof(WriteChannelState));
            }
        }

        public async Task<ChannelState> ReadChannelState(string bluetoothAddress, int channelNr)
        {
            await AddSemaphore(nameof(ReadChannelState));
            try
            {
                if (IsConnectionCancelled)
                {
                    return null;
                }
                Logger.Write(Level.Dev, string.Format("{0}->{1}: {2} - {3}", nameof(BluetoothConnection), nameof(ReadChannelState), bluetoothAddress, channelNr));
                Logger.Write(Level.Dev, string.Format("{0}->{1}: write channel number {2}", nameof(BluetoothConnection), nameof(ReadChannelState), channelNr));
                // Selects the channel. The result of this write is not checked, and the read below
                // follows anyway.
                await
                    _bluetoothService.WriteCharacteristic(WriteCommandCreator.ChannelId(
                        GetConnectionProtocol(bluetoothAddress), bluetoothAddress, channelNr));
                if (IsConnectionCancelled)
                {
                    return null;
                }
                Logger.Write(Level.Dev, "BluetoothConnection->ReadChannelState: Wait for channel to load data");
                // A fixed 1000 ms wait lets the timer load the selected channel before its state
                // is read.
                await Task.Delay(1000);
                if (IsConnectionCancelled)
                {
                    return null;
                }
                Logger.Write(Level.Dev, "BluetoothConnection->ReadChannelState: Enough" );
                ChannelState channelState = null;
                var packageArray =
                    await
                        _bluetoothService.ReadSettingsCharacteristic(GetConnectionProtocol(bluetoothAddress),
                            bluetoothAddress,  CharacteristicType.ChannelState);
                // A null read returns null to the caller, the same as a cancelled call.
                if (packageArray != null)
                {
                    channelState = PackageReader.DisassembleChannelState(packageArray);
                    Logger.Write(Level.Dev,
                        string.Format("{0}->{1}: read channel state {2} = {3}, relais = {4}", nameof(BluetoothConnection), nameof(ReadChannelState), channelNr,
                            channelState.Type.ToString(), channelState.Relais));
                }
                else
                {
                    Logger.Write(Level.Dev, "BluetoothConnection->ReadChannelState: channel state is null");
                }
                return channelState;
            }
            finally
            {
                ReleaseSemaphore(nameof(ReadChannelState));
            }
        }

        public async Task<string> ReadBootloaderVersion(string bluetoothAddress)
        {
            await AddSemaphore(nameof(ReadBootloaderVersion));
            try
            {
                if (IsConnectionCancelled)
                {
                    return "";
                }
                Logger.Write(Level.Dev, "BluetoothConnection->ReadBootloaderVersion: " + bluetoothAddress);
                // The bootloader version comes from its own service call and does not go through a
                // connection protocol.
                var bootloaderVersion =
                    PackageReader.DisassembleBootloaderVersion(
                        await _bluetoothService.ReadBootloaderVersionCharacteristic(bluetoothAddress));
                Logger.Write(Level.Dev, "BluetoothConnection - Bootloader version: " + bootloaderVersion);
                return bootloaderVersion;
            }
            finally
            {
                ReleaseSemaphore(nameof(ReadBootloaderVersion));
            }
        }

        /// <summary>
        /// Program upload. The first queued command sets the direction and is retried until it
        /// succeeds or the connection is cancelled or lost. The second command writes the packet
        /// count. The remainder is sent in one of two ways. On iOS it is sent as a single queue,
        /// with progress throttled in OnWriteProgress. Elsewhere it is sent in 100-command batches
        /// that are paced by packet count notifications. The semaphore is released when the first
        /// batch has been started, not when the upload finishes.
        /// </summary>
        public async void SendTimerProgram(string bluetoothAddress, ITimerProgram timerProgram)
        {
            await AddSemaphore(nameof(SendTimerProgram));
            try
            {
                Logger.Write(Level.Dev, "BluetoothConnection->SendTimerProgram: " + bluetoothAddress);
                _notifyAddress = bluetoothAddress;
                // The queue is built from the program for the address's protocol. A null or empty
                // queue writes nothing, and the finally block releases the semaphore.
                _queue = QueueGenerator.GenerateQueueTimerProgram(bluetoothAddress, GetConnectionProtocol(bluetoothAddress),
                    timerProgram);
                if (_queue != null && _queue.Count > 0)
                {
                    Logger.Write(Level.Dev, "BluetoothConnection - Write direction byte.");
                    var success = false;
                    var directionCommand = _queue.Dequeue();
                    // Retries with no delay between attempts. It stops on success, on
                    // cancellation, or when the device is no longer connected.
                    do
                    {
                        success = await _bluetoothService.WriteCharacteristic(directionCommand);
                    } while (!success && !IsConnectionCancelled && IsConnectedToDevice(bluetoothAddress));
                    // If the direction byte was never written, nothing else is sent. The finally
                    // block still releases the semaphore.
                    if (!success)
                    {
                        return;
                    }

                    Logger.Write(Level.Dev, "BluetoothConnection - Write packet count.");
                    await _bluetoothService.WriteCharacteristic(_queue.Dequeue());
                    // The counters cover only the commands after the direction and packet count
                    // writes. Example: 500 generated commands leave a total of 498.
                    _totalWriteCommandsCount = _queue.Count;
                    _writtenCommandsCount = 0;
                    if (!ApplicationContext.Instance.IsPlatformIos())
                    {
                        // On platforms other than iOS, batches are paced by PackageCounter
                        // notifications, which OnPacketCountValueChanged handles.
                        _bluetoothService.CharacteristicValueChanged -= OnPacketCountValueChanged;
                        _bluetoothService.CharacteristicValueChanged += OnPacketCountValueChanged;
                        if (
                            await
                                _bluetoothService.EnableValueChanged(bluetoothAddress,
                                    GetConnectionProtocol(bluetoothAddress).MemoryService,
                                    GetConnectionProtocol(bluetoothAddress)
                                        .GetCharacteristic(CharacteristicType.PackageCounter)
                                        .UUID))
                        {
                            // Waits 500 ms after enabling notifications before the first batch.
                            // WriteQueuePart is async void, so it returns at its first await, and
                            // the finally block releases the semaphore while the batch is still
                            // being written.
                            await Task.Delay(500);
                            WriteQueuePart();
                        }
                    }
                    else
                    {
                        _bluetoothService.WriteProgress -= OnWriteProgress;
                        _bluetoothService.WriteProgress += OnWriteProgress;
                        // On iOS the whole remaining queue goes to the service with an overhead of
                        // 0, and OnWriteProgress reports the progress.
                        await _bluetoothService.WriteCharacteristicQueue(_queue, 0);
                    }
                }
            }
            finally
            {
                ReleaseSemaphore(nameof(SendTimerProgram));
            }
        }

        public async Task ReceiveTimerProgram(string bluetoothAddress)
        {
            await AddSemaphore(nameof(ReceiveTimerProgram));
            try
            {
                Logger.Write(Level.Dev, "BluetoothConnection->ReceiveTimerProgram: " + bluetoothAddress);
                Logger.Write(Level.Dev, "BluetoothConnection - Write direction byte to 'Read'.");
                // The direction byte switches the timer to reading before the memory
                // characteristics are read. The 500 ms delay gives it time to do so.
                await
                    _bluetoothService.WriteCharacteristic(WriteCommandCreator.Direction(
                        GetConnectionProtocol(bluetoothAddress), bluetoothAddress, AConnectionProtocol.DirectionRead,
                        new PackageCreator()));
                await Task.Delay(500);
                var timerProgram = await ReadTimerProgramAsync(bluetoothAddress);
                if (timerProgram != null)
                {
                    Logger.Write(Level.Dev, "BluetoothConnection - Successfully received timer program");
                    Logger.Write(Level.Dev,
                        "BluetoothConnection - SwitchingPrograms: " + timerProgram.SwitchingPrograms.Count);
                }
                else
                {
                    Logger.Write(Level.Error,
                        "BluetoothConnection - The timer program is corrupt. Receiving the timer program failed.");
                }
                // The event is raised even when the program is null, so listeners must check the
                // program in the event args.
                if (TimerProgramReceived != null)
                {
                    Logger.Write(Level.Dev, "BluetoothConnection - Raise timer program received event");
                    TimerProgramReceived(this, new TimerProgramReceivedEventArgs(timerProgram));
                }
            }
            finally
            {
                ReleaseSemaphore(nameof(ReceiveTimerProgram));
            }
        }

        /// <summary>
        /// The method is async void, so the caller gets neither completion nor the result of the
        /// queue write. Progress reaches listeners through OnWriteProgress.
        /// </summary>
        public async void SendTimerSettings(string bluetoothAddress, ITimer timer)
        {
            await AddSemaphore(nameof(SendTimerSettings));
            try
            {
                _bluetoothService.WriteProgress -= OnWriteProgress;
                _bluetoothService.WriteProgress += OnWriteProgress;
                Logger.Write(Level.Dev, "BluetoothConnection->SendTimerSettings: " + bluetoothAddress);
                await
                    _bluetoothService.WriteCharacteristicQueue(
                        QueueGenerator.GenerateQueueTimerSettings(bluetoothAddress,
                            GetConnectionProtocol(bluetoothAddress),
                            timer), 0);
            }
            finally
            {
                ReleaseSemaphore(nameof(SendTimerSettings));
            }
        }

        /// <summary>
        /// Subscribes for packet count notifications and starts a batch from _queue, which holds
        /// whatever was left by a previous SendTimerProgram. It then writes the generated settings
        /// and program queue through WriteCharacteristicQueue with no overhead: the service counts
        /// every write of the queue, settings included, so the progress ends with the last write.
        /// </summary>
        public async Task<bool> SendTimerData(string bluetoothAddress, ITimer timer, ITimerProgram timerProgram)
        {
            await AddSemaphore(nameof(SendTimerData));
            try
            {
                // Subscribes to packet count notifications, as SendTimerProgram does on platforms
                // other than iOS, before the generated settings and program queue is written.
                _bluetoothService.CharacteristicValueChanged -= OnPacketCountValueChanged;
                _bluetoothService.CharacteristicValueChanged += OnPacketCountValueChanged;
                if (
                   await
                       _bluetoothService.EnableValueChanged(bluetoothAddress,
                           GetConnectionProtocol(bluetoothAddress).MemoryService,
                           GetConnectionProtocol(bluetoothAddress)
                               .GetCharacteristic(CharacteristicType.PackageCounter)
                               .UUID))
                {
                    await Task.Delay(500);
                    // This batch draws from _queue. If the queue is empty, WriteQueuePart writes
                    // nothing.
                    WriteQueuePart();
                }

                _bluetoothService.WriteProgress -= OnWriteProgress;
                _bluetoothService.WriteProgress += OnWriteProgress;
                Logger.Write(Level.Dev, "BluetoothConnection->SendTimerData: " + bluetoothAddress);
                // Returns the service's result for the whole settings and program queue.
                return await
                _bluetoothService.WriteCharacteristicQueue(
                    QueueGenerator.GenerateQueueTimerData(bluetoothAddress,
                        GetConnectionProtocol(bluetoothAddress),
                        timer, timerProgram), 0);
            }
            finally
            {
                ReleaseSemaphore(nameof(SendTimerData));
            }
        }

        /// <summary>
        /// Takes no semaphore itself. ReadTimerSettingsAsync acquires and releases it.
        /// </summary>
        public async Task ReceiveTimerSettings(ITimer timer)
        {
            Logger.Write(Level.Dev, "BluetoothConnection->ReceiveTimerSettings: " + timer.BluetoothAddress);

            await ReadTimerSettingsAsync(timer);
        }

        /// <summary>
        /// The progress handler is attached before the files are initialised, so progress reported
        /// during initialisation reaches FirmwareUpdateProgress. On an exception the handler is
        /// detached and the exception is rethrown.
        /// </summary>
        public async Task<bool> InitFirmwareUpdateFile(string bleUpdateFilepath)
        {
            try
            {
                _firmwareUpdateservice.PacketReceiptConfirmed -=
                OnPacketReceiptConfirmed;
                _firmwareUpdateservice.PacketReceiptConfirmed +=
                OnPacketReceiptConfirmed;
                return await _firmwareUpdateservice.InitializeUpdateFiles(bleUpdateFilepath, false);
            }
            catch (Exception)
            {
                _firmwareUpdateservice.PacketReceiptConfirmed -=
                OnPacketReceiptConfirmed;
                throw;
            }
        }

        public async Task<string> TryGetBootloader()
        {
            return await _firmwareUpdateservice.ConnectToBootloader();
        }

        public void SetAllowedPercentage(int percentage)
        {
            // Passes the percentage straight to the firmware update service.
            _firmwareUpdateservice.AllowedPercentage = percentage;
        }

        /// <summary>
        /// Relies on InitFirmwareUpdateFile having attached the progress handler. Here the
        /// completion and failure handlers are attached. If starting throws, all three handlers are
        /// detached and the exception is rethrown.
        /// </summary>
        public void StartDeviceFirmwareUpdate(string bleMacAddress, bool suspendProgress)
        {
            try
            {
                _firmwareUpdateservice.FirmwareUpdateComplete -=
                OnFirmwareUpdateComplete;
                _firmwareUpdateservice.FirmwareUpdateComplete +=
                OnFirmwareUpdateComplete;
                _firmwareUpdateservice.FirmwareUpdateFailed +=
                OnFirmwareUpdateFailed;
                Logger.Write(Level.Dev, "BluetoothConnection->StartDeviceFirmwareUpdate: Start firmware update");
                _firmwareUpdateservice.StartDeviceFirmwareUpdate(bleMacAddress, suspendProgress);
            }
            catch (Exception)
            {
                _firmwareUpdateservice.PacketReceiptConfirmed -=
                OnPacketReceiptConfirmed;
                _firmwareUpdateservice.FirmwareUpdateComplete -=
                OnFirmwareUpdateComplete;
                _firmwareUpdateservice.FirmwareUpdateFailed -=
                OnFirmwareUpdateFailed;
                throw;
            }
        }

        /// <summary>
        /// Initialises the update files itself, then starts the update only when initialisation
        /// returns true. On false nothing starts, and this method raises no completion or failure
        /// event. The progress handler stays attached until CleanUpFirmwareUpdate or the completion
        /// or failure handler removes it.
        /// </summary>
        public async void StartDeviceFirmwareUpdate(string bluetoothAddress, string dfuFilePath, bool fromServer, bool timerInBootloader)
        {
            try
            {
                _firmwareUpdateservice.PacketReceiptConfirmed -=
                OnPacketReceiptConfirmed;
                _firmwareUpdateservice.PacketReceiptConfirmed +=
                OnPacketReceiptConfirmed;
                Logger.Write(Level.Dev, "BluetoothConnection->StartDeviceFirmwareUpdate: Start firmware update");
                if (await _firmwareUpdateservice.InitializeUpdateFiles(dfuFilePath, fromServer))
                {
                    _firmwareUpdateservice.FirmwareUpdateComplete -=
                    OnFirmwareUpdateComplete;
                    _firmwareUpdateservice.FirmwareUpdateComplete +=
                    OnFirmwareUpdateComplete;
                    _firmwareUpdateservice.FirmwareUpdateFailed +=
                    OnFirmwareUpdateFailed;
                    _firmwareUpdateservice.StartDeviceFirmwareUpdate(bluetoothAddress, timerInBootloader, suspendProgress:false);
                }
            }
            catch (Exception)
            {
                _firmwareUpdateservice.PacketReceiptConfirmed -=
                OnPacketReceiptConfirmed;
                _firmwareUpdateservice.FirmwareUpdateComplete -=
                OnFirmwareUpdateComplete;
                _firmwareUpdateservice.FirmwareUpdateFailed -=
                OnFirmwareUpdateFailed;
                throw;
            }
        }

        /// <summary>
        /// Removing a handler that is not attached has no effect in C#, so this can run at any
        /// stage of an update. It then lets the service release its own update state.
        /// </summary>
        public void CleanUpFirmwareUpdate()
        {
            Logger.Write(Level.Dev, "BluetoothConnection->CleanUpFirmwareUpdate: Clean firmware update");
            _firmwareUpdateservice.PacketReceiptConfirmed -=
                OnPacketReceiptConfirmed;
            _firmwareUpdateservice.FirmwareUpdateComplete -=
                OnFirmwareUpdateComplete;
            _firmwareUpdateservice.FirmwareUpdateFailed -=
                OnFirmwareUpdateFailed;
            _firmwareUpdateservice.CleanUp();
        }

        public void CancelUpdate()
        {
            Logger.Write(Level.Dev, "BluetoothConnection->CancelUpdate: Cancel firmware update");
            // The service is cancelled before the handlers are detached.
            _firmwareUpdateservice.Cancel();
            CleanUpFirmwareUpdate();
        }

        public void RestartDeviceAfterFirmwareUpdate()
        {
            _firmwareUpdateservice.RestartDevice();
        }

        /// <summary>
        /// Sends the time only when the protocol defines a Time characteristic. The local
        /// DateTime.Now is sent, not UTC.
        /// </summary>
        public async Task SynchronizeTime(string bluetoothAddress)
        {
            if (GetConnectionProtocol(bluetoothAddress).GetCharacteristic(CharacteristicType.Time) != null)
            {
                Logger.Write(Level.Dev, "BluetoothConnection->SynchronizeTime: Send current time - " + DateTime.Now);
                await SendTime(bluetoothAddress, DateTime.Now);
            }
        }

        public async Task<string> ReadTimerName(string bluetoothAddress)
        {
            await AddSemaphore(nameof(ReadTimerName));
            try
            {
                if (IsConnectionCancelled)
                {
                    // A cancelled call returns the address itself instead of a name.
                    return bluetoothAddress;
                }
                Logger.Write(Level.Dev, "BluetoothConnection->ReadTimerName: " + bluetoothAddress);
                var timerName =
                    PackageReader.DisassembleDeviceName(await _bluetoothService.ReadSettingsCharacteristic(
                        GetConnectionProtocol(bluetoothAddress), bluetoothAddress, CharacteristicType.DeviceName));
                Logger.Write(Level.Dev, "BluetoothConnection->ReadTimerName: Timer name: " + timerName);
                return timerName;
            }
            finally
            {
                ReleaseSemaphore(nameof(ReadTimerName));
            }
        }

        public async Task<int> FWUpdateReadTimerType(string bluetoothAddress)
        {
            await AddSemaphore(nameof(FWUpdateReadTimerType));
            try
            {
                if (IsConnectionCancelled)
                {
                    // Returns 0 when cancelled. Otherwise it returns the first byte of the
                    // bootloader's timer type characteristic.
                    return 0;
                }
                var packageArray = await _bluetoothService.ReadBootloaderTimerTypeCharacteristic(bluetoothAddress);
                return packageArray[0];
            }
            finally
            {
                ReleaseSemaphore(nameof(FWUpdateReadTimerType));
            }
        }

        /// <summary>
        /// Paired with RemoveDeviceConnectionEvents. Initialize and TryFindExtensionsByDeviceId
        /// remove these handlers before adding them, so each handler is subscribed once.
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
        /// System.Timers.Timer raises Elapsed on a thread-pool thread when no SynchronizingObject
        /// is set, so this handler and the events it raises run there. The handler detaches itself.
        /// If no connection for the address was recorded, TimerConnectionFailed is raised with an
        /// empty name and a rotation count of 0. The semaphore is not touched, because
        /// ConnectToDevice already released it.
        /// </summary>
        private void OnStopWatchElapsed(object sender, ElapsedEventArgs e, string bluetoothAddress)
        {
            _stopWatch.Elapsed -= _stopWatchElapsedHandler;
            _stopWatch.Stop();
            if (!_connectedTimer.Contains(bluetoothAddress))
            {
                Logger.Write(Level.Dev, "BluetoothConnection->ConnectToDevice: Connection took more then 10 sec - " + bluetoothAddress);
                TimerConnectionFailed?.Invoke(this, new DeviceConnectionEventArgs("", bluetoothAddress, 0));
            }
        }

        /// <summary>
        /// For each local extension that has a native MAC, copies the address of the first scanned
        /// extension with the same MAC. The ?. with == true skips scanned entries without a MAC. No
        /// connection is made.
        /// </summary>
        private void TryFindExtensionsByNativeMac(List<IExtension> extensions)
        {
            foreach (var extension in extensions)
            {
                Logger.Write(Level.Info, "BluetoothConnection->TryFindExtensionsByNativeMac: ext - " + extension.NativeMac);
                if (!string.IsNullOrEmpty(extension.NativeMac))
                {
                    Logger.Write(Level.Info, "BluetoothConnection->TryFindExtensionsByNativeMac: Try match extensions by native mac - " + extension.NativeMac);
                    var extensionMatched =
                        _discoveredExtensions.FirstOrDefault(x => x.NativeMac?.Equals(extension.NativeMac) == true);
                    if (extensionMatched != null)
                    {
                        Logger.Write(Level.Info, "BluetoothConnection->TryFindExtensionsByNativeMac: Found matching extensions by native mac - " + extension.NativeMac);
                        extension.BluetoothAddress = extensionMatched.BluetoothAddress;
                    }
                }
            }
        }

        private bool MatchedAllExtensions(IEnumerable<IExtension> extensions)
        {
            // Counts local extensions whose address is still "". Example: three extensions with
            // two assigned leaves one, so the result is false. An empty list gives true.
            if (extensions.Where(x => x.BluetoothAddress == "").ToList().Count == 0)
            {
                Logger.Write(Level.Info, "BluetoothConnection->MatchedAllExtensions: All extensions matched");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Probes scanned extensions one by one: it connects, reads the device ID and assigns
        /// addresses to the matching local extensions. It stops early once every local extension
        /// has an address, on cancellation, or after the last scanned extension.
        /// </summary>
        private async Task TryFindExtensionsByDeviceId(List<IExtension> extensions)
        {
            try
            {
                // The normal handlers are swapped out, so probe connections raise no timer events,
                // do not stop the watchdog, and release the semaphore through
                // OnExtensionDisconnected. The finally block restores them even on an early return
                // or an exception.
                RemoveDeviceConnectionEvents();
                _bluetoothService.DeviceConnected +=
                    OnExtensionConnected;
                _bluetoothService.DeviceDisconnected +=
                    OnExtensionDisconnected;
                _bluetoothService.DeviceConnectionFailed +=
                    OnExtensionConnectionFailed;

                foreach (var extension in _discoveredExtensions)
                {
                    // Only scanned extensions without a native MAC are probed here. Those with a
                    // MAC were handled by TryFindExtensionsByNativeMac.
                    if (extension.NativeMac == null)
                    {
                        Logger.Write(Level.Info, "BluetoothConnection->TryFindExtensionsByDeviceId: Try match knowen extension - " + extension.DeviceID);
                        // A scanned extension whose DeviceID is already set, for example by
                        // UpdateExtensionBluetoothAddress in an earlier run, is matched without
                        // connecting. Either way the loop moves on, so no connection is made for
                        // it.
                        if (!string.IsNullOrEmpty(extension.DeviceID))
                        {
                            var extensionMatched =
                                extensions.FirstOrDefault(x => x.DeviceID.Equals(extension.DeviceID));
                            // The address is copied only when it differs from the local entry's
                            // current address.
                            if (extensionMatched != null && !extensionMatched.BluetoothAddress.Equals(extension.BluetoothAddress))
                            {
                                Logger.Write(Level.Info, "BluetoothConnection->TryFindExtensionsByDeviceId: Matched Extensions found " + extensionMatched.DeviceID);
                                extensionMatched.BluetoothAddress = extension.BluetoothAddress;
                                if (MatchedAllExtensions(extensions))
                                { 
                                    return;
                                }
                            }
                            continue;
                        }

                        // Not matched
                        if (IsConnectionCancelled)
                        {
                            return;
                        }
                        try
                        {
                            // Each probe holds the semaphore for the whole connect-and-read step,
                            // and the inner finally block releases it.
                            await AddSemaphore(nameof(TryFindExtensionsByDeviceId));
                            // A new completion source for each probe, so a late result for an
                            // earlier probe completes only that probe's old source.
                            _taskCompletionSource = new TaskCompletionSource<bool>();

                            _bluetoothService.ConnectToDevice(extension.BluetoothAddress);
                            // Waits at most 3000 ms. A probe succeeds only if the completion
                            // source finishes first and with true. Example: a failure event after
                            // 1 s gives false, which leads to the else branch. No event within 3 s
                            // lets the delay win.
                            if (await Task.WhenAny(_taskCompletionSource.Task, Task.Delay(3000)) ==
                                _taskCompletionSource.Task && _taskCompletionSource.Task.Result)
                            {
                                if (!IsConnectionCancelled)
                                {
                                    Logger.Write(Level.Info, "BluetoothConnection->TryFindExtensionsByDeviceId: Connected - " + extension.BluetoothAddress);
                                    // Returns early only when this extension's device ID assigned
                                    // a new address and no local extension is left without one.
                                    if (await UpdateExtensionBluetoothAddress(extensions, extension) &&
                                        MatchedAllExtensions(extensions))
                                    {
                                        return;
                                    }
                                }
                            }
                            else
                            {
                                // The task may still be running after a timeout, so only its
                                // status is logged here.
                                Logger.Write(Level.Error, string.Format("{0}->{1}: Connection failed or timeout - Task status {2}", nameof(BluetoothConnection), nameof(TryFindExtensionsByDeviceId), _taskCompletionSource.Task.Status));
                            }
                        }
                        finally
                        {
                            ReleaseSemaphore(nameof(TryFindExtensionsByDeviceId));
                            // Every probed extension is disconnected, whether it connected or not.
                            // DisconnectDevice takes the semaphore again, and
                            // OnExtensionDisconnected releases it.
                            DisconnectDevice(extension.BluetoothAddress);
                        }
                    }
                }
            }
            finally
            {

                _bluetoothService.DeviceConnected -=
                    OnExtensionConnected;
                _bluetoothService.DeviceDisconnected -=
                    OnExtensionDisconnected;
                _bluetoothService.DeviceConnectionFailed -=
                    OnExtensionConnectionFailed;
                AddDeviceConnectionEvents();
            }
        }

        private void OnExtensionDisconnected(object sender, DeviceDisconnectedEventArgs e)
        {
            // Releases the semaphore that DisconnectDevice took during extension probing.
            ReleaseSemaphore(nameof(OnExtensionDisconnected));
        }

        private void OnExtensionConnected(object sender, DeviceConnectedEventArgs e)
        {
            _connectedTimer.Add(e.BluetoothAddress);
            Logger.Write(Level.Dev, "BluetoothConnection->OnExtensionConnected: " + e.BluetoothAddress);
            // TrySetResult does nothing once the source has completed, so duplicate or late events
            // have no effect.
            _taskCompletionSource?.TrySetResult(true);
        }

        private void OnExtensionConnectionFailed(object sender, DeviceConnectionEventArgs e)
        {
            Logger.Write(Level.Dev, "BluetoothConnection->OnExtensionConnectionFailed: " + e.BluetoothAddress);
            // Completes the probe with false, which TryFindExtensionsByDeviceId treats like a
            // timeout.
            _taskCompletionSource?.TrySetResult(false);
        }
     
        /// <summary>
        /// Reads the probed extension's device ID with the extension protocol and stores it on the
        /// scanned entry, so later runs can match it without connecting. Returns true only when a
        /// local extension with that ID received a new address. A null read or no match returns
        /// false.
        /// </summary>
        private async Task<bool> UpdateExtensionBluetoothAddress(List<IExtension> extensions, IExtension extension)
        {
            var packageArray =
                await
                    _bluetoothService.ReadSettingsCharacteristic(_extensionProtocol, extension.BluetoothAddress,
                        CharacteristicType.DeviceId);
            if (packageArray == null)
            {
                return false;
            }
            extension.DeviceID = PackageReader.DisassembleDeviceId(packageArray);
            Logger.Write(Level.Dev, "BluetoothConnection->UpdateExtensionBluetoothAddress: DeviceId " + extension.DeviceID);
            var extensionMatched = extensions.FirstOrDefault(x => x.DeviceID.Equals(extension.DeviceID));
            if (extensionMatched != null && !extensionMatched.BluetoothAddress.Equals(extension.BluetoothAddress))
            {
                Logger.Write(Level.Info, "BluetoothConnection->UpdateExtensionBluetoothAddress: Matched Id " + extension.DeviceID);
                extensionMatched.BluetoothAddress = extension.BluetoothAddress;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes up to 100 commands, one per loop iteration, and reports each write through
        /// WriteProgress. Example: 250 commands are sent as batches of 100, 100 and 50. In the last
        /// batch the loop breaks once the queue is empty and the written count equals the total.
        /// The method is async void, so its callers continue at its first await.
        /// </summary>
        private async void WriteQueuePart()
        {
            _isWriting = true;
            for (var i = 0; i < 100; i++)
            {
                if (_queue != null && _queue.Count > 0)
                {
                    await _bluetoothService.WriteCharacteristic(_queue.Dequeue());
                    _writtenCommandsCount++;
                    if (WriteProgress != null)
                    {
                        Logger.Write(Level.Dev, "BluetoothConnection - Write progress: " + _writtenCommandsCount + "/" + _totalWriteCommandsCount);
                        WriteProgress(this, new ProgressEventArgs(_totalWriteCommandsCount, _writtenCommandsCount));
                    }
                }
                else if (_writtenCommandsCount == _totalWriteCommandsCount)
                {
                    Logger.Write(Level.Dev, "BluetoothConnection - Finished writing.");
                    break;
                }
            }
            _isWriting = false;
        }

        public async Task ReadTimerSettingsAsync(ITimer timer)
        {
            await AddSemaphore(nameof(ReadTimerSettingsAsync));
            try
            {
                
                // Nine timer-level reads plus three reads per channel. Example: four channels give
                // 9 + 12 = 21, and the reported progress runs from 0 to 21.
                var totalPackageCount = 9 + (3 * timer.TimerSettings.Channels.Count);
                UpdateReadProgress(totalPackageCount, 0);
                var packageCount = 0;
                Logger.Write(Level.Dev, "BluetoothConnection->ReadTimerSettingsAsync: Read settings from device.");

                var packageArray = await
                    _bluetoothService.ReadSettingsCharacteristic(GetConnectionProtocol(timer.BluetoothAddress),
                        timer.BluetoothAddress, CharacteristicType.DeviceName);
                var defaultName = PackageReader.DisassembleDeviceName(packageArray);
                // The placeholder name "Unknown Name" is replaced by a fixed prefix, the timer
                // type name and the serial number.
                timer.Name = defaultName == "Unknown Name" ? "Talento" + timer.TimerProperties.TimerTypeName + " " + timer.SerialNumber : defaultName;
                // For this OEM timer type, a name that contains the given text is rebuilt from
                // another prefix, the type name and the last four characters of the serial. An
                // empty serial leaves that part empty.
                if (timer.TimerProperties.OemTimerType == OemTimerType.tasuB25 && timer.Name.Contains("Tasu"))
                {
                    var subSerialnr = string.IsNullOrEmpty(timer.SerialNumber) ? "" : timer.SerialNumber.Substring(timer.SerialNumber.Length - 4, 4) ;
                    timer.Name = "Topica" + timer.TimerProperties.TimerTypeName + " " + subSerialnr;
                } 
                Logger.Write(Level.Dev, "BluetoothConnection->ReadTimerSettingsAsync: Name: " + timer.Name);

                UpdateReadProgress(totalPackageCount, ++packageCount);

                packageArray =
                    await
                        _bluetoothService.ReadSettingsCharacteristic(GetConnectionProtocol(timer.BluetoothAddress),
                            timer.BluetoothAddress, CharacteristicType.Language);
                timer.TimerSettings.Language = PackageReader.DisassembleLanguage(packageArray);
                Logger.Write(Level.Dev, "BluetoothConnection->ReadTimerSettingsAsync: Language: " + timer.TimerSettings.Language.EnglishName);

                UpdateReadProgress(totalPackageCount, ++packageCount);
                packageArray =
                    await
                        _bluetoothService.ReadSettingsCharacteristic(GetConnectionProtocol(timer.BluetoothAddress),
                            timer.BluetoothAddress, CharacteristicType.DisplaylightTime);
                timer.TimerSettings.DisplayLight = PackageReader.DisassembleDisplaylight(packageArray);
                Logger.Write(Level.Dev, string.Format("{0}->{1}: DisplayLight: {2}",nameof(BluetoothConnection),nameof(ReadTimerSettingsAsync), timer.TimerSettings.DisplayLight));

                UpdateReadProgress(totalPackageCount, ++packageCount);
                packageArray =
                    await
                        _bluetoothService.ReadSettingsCharacteristic(GetConnectionProtocol(timer.BluetoothAddress),
                            timer.BluetoothAddress, CharacteristicType.DaylightSavingTime);
                timer.TimerSettings.DaylightSavingTime = PackageReader.DisassembleDaylightSavingTime(packageArray);
                Logger.Write(Level.Dev, string.Format("{0}->{1}: DaylightSavingTime: {2}",nameof(BluetoothConnection),nameof(ReadTimerSettingsAsync),timer.TimerSettings.DaylightSavingTime));

                UpdateReadProgress(totalPackageCount, ++packageCount);
                packageArray =
                    await
                        _bluetoothService.ReadSettingsCharacteristic(GetConnectionProtocol(timer.BluetoothAddress),
                            timer.BluetoothAddress, CharacteristicType.TimeZoneOffset);
                timer.TimerSettings.TimeZone = PackageReader.DisassembleTimeZone(packageArray);
                Logger.Write(Level.Dev, string.Format("{0}->{1}: TimeZone: {2}",nameof(BluetoothConnection),nameof(ReadTimerSettingsAsync),timer.TimerSettings.TimeZone));

                UpdateReadProgress(totalPackageCount, ++packageCount);
                packageArray =
                    await _bluetoothService.ReadSettingsCharacteristic(GetConnectionProtocol(timer.BluetoothAddress),
                        timer.BluetoothAddress, CharacteristicType.TimeFormat);
                timer.TimerSettings.Time24hMode = PackageReader.DisassembleTimeFormat(packageArray);
                Logger.Write(Level.Dev, string.Format("{0}->{1}: Time24hMode: {2}",nameof(BluetoothConnection),nameof(ReadTimerSettingsAsync),timer.TimerSettings.Time24hMode));

                UpdateReadProgress(totalPackageCount, ++packageCount);
                packageArray =
                    await
                        _bluetoothService.ReadSettingsCharacteristic(GetConnectionProtocol(timer.BluetoothAddress),
                            timer.BluetoothAddress, CharacteristicType.FirstDayOfWeek);
                timer.TimerSettings.FirstDayOfWeek = PackageReader.DisassembleFirstDayOfWeek(packageArray);
                Logger.Write(Level.Dev, string.Format("{0}->{1}: FirstDayOfWeek: {2}",nameof(BluetoothConnection),nameof(ReadTimerSettingsAsync),timer.TimerSettings.FirstDayOfWeek));

                UpdateReadProgress(totalPackageCount, ++packageCount);
                packageArray =
                    await
                        _bluetoothService.ReadSettingsCharacteristic(GetConnectionProtocol(timer.BluetoothAddress),
                            timer.BluetoothAddress, CharacteristicType.Gps);
                timer.TimerSettings.Gps = PackageReader.DisassembleGps(packageArray);
                Logger.Write(Level.Dev,
                    string.Format("{0}->{1}: Gps: Lat {2} - Long {3}", nameof(BluetoothConnection),nameof(ReadTimerSettingsAsync),timer.TimerSettings.Gps.Latitude,
                        timer.TimerSettings.Gps.Longitude));

                UpdateReadProgress(totalPackageCount, ++packageCount);
                packageArray =
                    await _bluetoothService.ReadSettingsCharacteristic(GetConnectionProtocol(timer.BluetoothAddress),
                        timer.BluetoothAddress, CharacteristicType.AstroCorrection);
                timer.TimerSettings.IsAstroActive = PackageReader.DisassembleAstroCorrection(packageArray);
                Logger.Write(Level.Dev, string.Format("{0}->{1}: AstroCorrection active: {2}", nameof(BluetoothConnection), nameof(ReadTimerSettingsAsync),
                    timer.TimerSettings.IsAstroActive));
                UpdateReadProgress(totalPackageCount, ++packageCount);

                // packageCount is 9 at this point and is passed by value, so the channel reads
                // continue the progress from 9 up to the total.
                await ReadChannelData(timer, totalPackageCount, packageCount);

                Logger.Write(Level.Dev, "BluetoothConnection->ReadTimerSettingsAsync: Successfully read settings");
                // The event carries the same timer object that the reads above filled in.
                TimerSettingsReceived?.Invoke(this, new TimerSettingsReceivedEventArgs(timer));
            }
            finally
            {
                ReleaseSemaphore(nameof(ReadTimerSettingsAsync));
            }
        }

        private async Task ReadChannelData(ITimer timer, int totalPackageCount, int packageCount)
        {
            var bluetoothAddress = timer.BluetoothAddress;
            Logger.Write(Level.Dev, "BluetoothConnection->ReadChannelData: " + bluetoothAddress);
            // For each channel, the channel is selected, then after a 400 ms wait its name and
            // both service hour counter values are read. Each read raises the progress by one.
            foreach (var channel in timer.TimerSettings.Channels)
            {
                Logger.Write(Level.Dev, "BluetoothConnection - Write channel id: " + channel.ChannelNrWithOffset);
                await
                    _bluetoothService.WriteCharacteristic(WriteCommandCreator.ChannelId(
                        GetConnectionProtocol(bluetoothAddress), bluetoothAddress,
                        channel.ChannelNrWithOffset));

                // Gives the timer 400 ms to load the selected channel before its characteristics
                // are read.
                await Task.Delay(400);

                var packageArray =
                    await
                        _bluetoothService.ReadSettingsCharacteristic(GetConnectionProtocol(bluetoothAddress),
                            bluetoothAddress, CharacteristicType.ChannelName);
                channel.Name =
                    PackageReader.DisassembleChannelName(packageArray);
                Logger.Write(Level.Dev, string.Format("BluetoothConnection - Channel: {0} - ChannelName: {1}",channel.ChannelNrWithOffset, channel.Name));

                UpdateReadProgress(totalPackageCount, ++packageCount);

                packageArray =
                    await
                        _bluetoothService.ReadSettingsCharacteristic(GetConnectionProtocol(bluetoothAddress),
                            bluetoothAddress, CharacteristicType.ServiceHourCounterDesiredValue);
                channel.ServiceHourCounter =
                    PackageReader.DisassembleServiceHourCounterValue(packageArray);
                Logger.Write(Level.Dev, string.Format("BluetoothConnection - Channel: {0} - ServiceHourCounterDesiredValue: {1}", channel.ChannelNrWithOffset, channel.ServiceHourCounter));

                UpdateReadProgress(totalPackageCount, ++packageCount);

                packageArray =
                    await
                        _bluetoothService.ReadSettingsCharacteristic(GetConnectionProtocol(bluetoothAddress),
                            bluetoothAddress, CharacteristicType.ServiceHourCounterActual);
                channel.ServiceHourCounterActual =
                    PackageReader.DisassembleServiceHourCounterValue(packageArray);
                Logger.Write(Level.Dev, string.Format("BluetoothConnection - Channel: {0} - ServiceHourCounterActual: {1}", channel.ChannelNrWithOffset, channel.ServiceHourCounterActual));
                UpdateReadProgress(totalPackageCount, ++packageCount);
            }
        }

        private async Task<ITimerProgram> ReadTimerProgramAsync(string bluetoothAddress)
        {
            var packageReader = new PackageReader();
            var packageArray =
                await
                    _bluetoothService.ReadMemoryCharacteristic(GetConnectionProtocol(bluetoothAddress), bluetoothAddress,
                        CharacteristicType.PackageCount);
            // The package count comes first. Example: 12 gives 12 ContentBuffer reads with
            // progress 1 to 12. A count of 0 reads nothing and parses an empty queue.
            var packageCount = packageReader.DisassemblePackageCount(packageArray);
            UpdateReadProgress(packageCount, 0);
            var packageQueue = new Queue<ContentBufferReadPackage>();
            for (var i = 0; i < packageCount; i++)
            {
                packageArray =
                    await
                        _bluetoothService.ReadMemoryCharacteristic(GetConnectionProtocol(bluetoothAddress), bluetoothAddress,
                            CharacteristicType.ContentBuffer);
                packageQueue.Enqueue(packageReader.DisassembleContentBufferPackage(packageArray));
                UpdateReadProgress(packageCount, i + 1);
            }

            // The parser builds the program from the packages in the order they were read.
            return QueueParser.TimerProgramFromQueue(packageQueue);
        }

        private void UpdateReadProgress(int totalPackageCount, int packageCount)
        {
            // Progress is reported only when ReadProgress has a listener.
            if (ReadProgress != null)
            {
                Logger.Write(Level.Dev , string.Format("{0}->{1}:  {2} / {3}",nameof(BluetoothConnection),nameof(UpdateReadProgress),packageCount,totalPackageCount) );
                ReadProgress(this, new ProgressEventArgs(totalPackageCount, packageCount));
            }
        }

        private IConnectionProtocol GetConnectionProtocol(string bluetoothAddress)
        {
            // An address counts as an extension only when a scanned extension has it. Any other
            // address, including one that was never scanned, uses the timer protocol.
            if (IsExtensionByAddress(bluetoothAddress))
            {
                return _extensionProtocol;
            }
            return _timerProtocol;
        }

        private bool IsExtensionByAddress(string bluetoothAddress)
        {
            return _discoveredExtensions.FirstOrDefault(x => x.BluetoothAddress.Equals(bluetoothAddress)) != null;
        }

        private bool IsExtensionByServiceUUID(string serviceUUID)
        {       
            if (serviceUUID == null)
            {
                return false;
            }
            // The service UUID is parsed to a Guid and compared with the services supported by the
            // extension protocol. A null UUID returns false before parsing.
            if (TimerConnectionHelper.GetSupportedChannelExtensions(_extensionProtocol).Contains(Guid.Parse(serviceUUID)))
            { 
                return true;
            }
            return false;
        }

        private async Task AddSemaphore(string callingMethod)
        {
            // The count is raised before waiting, so it includes callers that are still blocked.
            // ReleaseSemaphore lowers it again.
            _semaphoreCount++;
            Logger.Write(Level.Dev, string.Format("{0}->{1}: Wait Semaphore | Waiting: {2}", nameof(BluetoothConnection), callingMethod, _semaphoreCount));
            await _semaphore.WaitAsync();
        }

        /// <summary>
        /// Releases only when the count is zero, so the semaphore never goes above its maximum of
        /// one. Extra releases, such as from a disconnect event after the caller already released,
        /// are absorbed. The guard on _semaphoreCount skips the release entirely once every
        /// AddSemaphore has been matched.
        /// </summary>
        private void ReleaseSemaphore(string callingMethod)
        {
            if (_semaphoreCount >= 0)
            {
                try
                {
                    // Releasing only when the count is 0 keeps the semaphore at its maximum of
                    // one.
                    if (_semaphore.CurrentCount == 0)
                    {
                        _semaphore.Release();
                    }
                    Logger.Write(Level.Dev, string.Format("{0}->{1}: Release Semaphore | Waiting: {2}", nameof(BluetoothConnection), callingMethod, _semaphoreCount));
                    _semaphoreCount--;
                }
                catch (Exception)
                {
                }
            }
        }

        private async Task<int> ReadRotationCount(string bluetoothAddress)
        {
            var rotationCount = -1;
            var value =
                await
                    _bluetoothService.ReadSettingsCharacteristic(GetConnectionProtocol(bluetoothAddress),
                        bluetoothAddress,
                        CharacteristicType.Pin);
            // The rotation count is the second byte of the Pin characteristic. A null read gives
            // -1, which the PIN methods treat as failure.
            if (value != null)
            {
                rotationCount = value[1];
            }
            return rotationCount;
        }
        #region Connection events

        private void OnDeviceDiscovered(object sender, DeviceDiscoveredEventArgs e)
        {
            Logger.Write(Level.Dev, "BluetoothConnection->OnDeviceDiscovered: [Name: " + e.DeviceName + ", Address: " + e.Address + ", Service: " + e.Service + "]");
            // Devices are sorted by the advertised service: a supported extension service adds the
            // device as an extension, and anything else counts as a timer.
            if (IsExtensionByServiceUUID(e.Service))
            {
                // One entry per address. Later advertisements keep the first name and native MAC,
                // but ExtensionDiscovered is raised every time.
                if (!_discoveredExtensions.Any(x => x.BluetoothAddress.Equals(e.Address)))
                {
                    _discoveredExtensions.Add(new ChannelExtension(null)
                    {
                        BluetoothAddress = e.Address,
                        BluetoothName = e.DeviceName,
                        NativeMac = e.NativeMac
                    });
                }
                ExtensionDiscovered?.Invoke(this, e);
                return;
            }
            // Timer addresses are kept once, while TimerDiscovered is raised for every
            // advertisement.
            if (!_discoveredTimer.Contains(e.Address))
            {
                _discoveredTimer.Add(e.Address);
            }
            TimerDiscovered?.Invoke(this, e);
        }

        /// <summary>
        /// Connection outcome for timers. The watchdog is stopped here; ConnectToDevice has
        /// already released the semaphore. A device named "TimerUpdate" is reported as connected
        /// right away. Known extensions raise ExtensionConnected. For other devices the Device
        /// characteristic is read. A first byte of PinRequired asks for a PIN, any other value
        /// reports the timer as connected, and a null read reports a failure and stops the scan.
        /// </summary>
        private async void OnDeviceConnected(object sender, DeviceConnectedEventArgs e)
        {
            _connectedTimer.Add(e.BluetoothAddress);
            Logger.Write(Level.Dev, "BluetoothConnection->OnDeviceConnected: " + e.BluetoothAddress + " | " + e.DeviceName);
            // The watchdog is stopped before anything else, so a later elapsed event cannot report
            // this connection as failed.
            _stopWatch.Elapsed -= _stopWatchElapsedHandler;
            _stopWatch.Stop();
            // A connection that completes after a cancel raises no event.
            if (IsConnectionCancelled)
            {
                return;
            }
            if (e.DeviceName != "TimerUpdate")
            {
                if (IsExtensionByAddress(e.BluetoothAddress))
                {
                    Logger.Write(Level.Dev, "BluetoothConnection->OnDeviceConnected: " + e.BluetoothAddress + " | " + e.DeviceName + " extension connected");
                    ExtensionConnected?.Invoke(this, new DeviceConnectionEventArgs(e.DeviceName, e.BluetoothAddress, 0));
                }
                else
                {
                    var packageArray =
                        await _bluetoothService.ReadSettingsCharacteristic(GetConnectionProtocol(e.BluetoothAddress),
                            e.BluetoothAddress, CharacteristicType.Pin);
                    if (IsConnectionCancelled)
                    {
                        return;
                    }
                    if (packageArray != null)
                    {
                        var isPinEncrypted = false;
                        var rotationCount = 0;
                        // A reply longer than four bytes counts as encrypted, with the rotation
                        // count in byte 1. Example: a 5-byte reply gives encrypted true, while a
                        // 3-byte reply gives rotation count 0 and encrypted false.
                        if (packageArray.Length > 4)
                        {
                            rotationCount = packageArray[1];
                            isPinEncrypted = true;
                        }
                        Logger.Write(Level.Dev, "BluetoothConnection->OnDeviceConnected: Pin data " + BitConverter.ToString(packageArray));
                        if (packageArray[0] == AConnectionProtocol.PinRequired)
                        {
                            Logger.Write(Level.Dev,
                                "BluetoothConnection->OnDeviceConnected: Raise encrypted pin required event.");
                            PinRequired?.Invoke(this, new DeviceConnectionEventArgs(e.DeviceName, e.BluetoothAddress,
                                rotationCount, null, isPinEncrypted));
                        }
                        else
                        {
                            // Cancellation is checked again because the read above awaited. A
                            // cancel during the read suppresses TimerConnected.
                            if (IsConnectionCancelled)
                            {
                                return;
                            }
                            Logger.Write(Level.Dev, "BluetoothConnection->OnDeviceConnected: " + e.BluetoothAddress + " | " + e.DeviceName + " timer connected");
                            TimerConnected?.Invoke(this,
                                new DeviceConnectionEventArgs(e.DeviceName, e.BluetoothAddress, rotationCount, null,
                                    isPinEncrypted));
                        }
                    }
                    else
                    {
                        Logger.Write(Level.Dev, "BluetoothConnection->OnDeviceConnected: " + e.BluetoothAddress + " | " + e.DeviceName + " data is null");
                        TimerConnectionFailed?.Invoke(this, new DeviceConnectionEventArgs(e.DeviceName, e.BluetoothAddress, 0));
                        StopBluetoothScan();
                    }
                }
            }
            else
            {
                if (TimerConnected != null)
                {
                    Logger.Write(Level.Dev, "BluetoothConnection->OnDeviceConnected: " + e.BluetoothAddress + " | " + e.DeviceName + " device connected");
                    TimerConnected(this, new DeviceConnectionEventArgs(e.DeviceName, e.BluetoothAddress, 0));
                }
            }
        }

        private void OnDeviceOffline(object sender, DeviceDisconnectedEventArgs e)
        {
            Logger.Write(Level.Dev, "BluetoothConnection->OnDeviceOffline: " + e.Address +" | " + e.DeviceName + " device offline");
            // Forwards the service's offline event unchanged.
            TimerOffline?.Invoke(this, e);
        }

        private void OnDeviceConnectionFailed(object sender, DeviceConnectionEventArgs e)
        {
            Logger.Write(Level.Dev, "BluetoothConnection->OnDeviceOffline: " + e.BluetoothAddress + " | " + e.TimerName + " connection failed");
            // The failure is reported as an extension failure or a timer failure depending on
            // whether a scanned extension has the address.
            if (IsExtensionByAddress(e.BluetoothAddress))
            { 
                ExtensionConnectionFailed?.Invoke(this, e);
            }
            else
            {
                TimerConnectionFailed?.Invoke(this, e);
            }
            // Releases only if the semaphore is held, for example while a command is still waiting
            // on this connection. See ReleaseSemaphore.
            ReleaseSemaphore(nameof(OnDeviceConnectionFailed));
        }

        private void OnDeviceDisconnected(object sender, DeviceDisconnectedEventArgs e)
        {
            if (IsExtensionByAddress(e.Address))
            {
                ExtensionDisconnected?.Invoke(this, e);
            }
            else
            {
                TimerDisconnected?.Invoke(this, e);
            }
            // Completes the DisconnectDevice call for this address by releasing the semaphore it
            // took.
            ReleaseSemaphore(nameof(OnDeviceDisconnected));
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
        /// Forwards each progress report, then polls every 50 ms while the written count exceeds
        /// the confirmed packages plus PROGRAMOVERHEAD, at most 1000 times, which is about 50 s.
        /// After the final command it detaches itself, so the next queue write must subscribe
        /// again.
        /// </summary>
        private async void OnWriteProgress(object sender, ProgressEventArgs e)
        {
            Logger.Write(Level.Dev, string.Format("{0}->{1}: {2} / {3}",nameof(BluetoothConnection),nameof(OnWriteProgress), e.WrittenCommandsCount, e.TotalWriteCommandCount));
            WriteProgress?.Invoke(this, e);
            var _counterLoop = 0;
            while (e.WrittenCommandsCount > (_confirmedWrittenPackages + PROGRAMOVERHEAD) && _counterLoop < 1000)
            {
                _counterLoop += 1;
                await Task.Delay(50);
            }

            if (e.TotalWriteCommandCount == e.WrittenCommandsCount)
            {
                Logger.Write(Level.Dev, "BluetoothConnection->OnWriteProgress: Done writing");
                _bluetoothService.WriteProgress -= OnWriteProgress; 
            }
        }

        /// <summary>
        /// Forwards the service's firmware progress. A non-empty message is logged first.
        /// </summary>
        private void OnPacketReceiptConfirmed(int sizeOfBytesSent, int totalFirmwareLength, string message,
            bool updateStopped)
        {
            if (message != null && message != string.Empty)
            {
                Logger.Write(Level.Dev, "BluetoothConnection->OnPacketReceiptConfirmed: Packet receipt confirmed: " + message);
            }
            FirmwareUpdateProgress?.Invoke(this,
                new FirmwareUpdateProgressEventArgs(sizeOfBytesSent, totalFirmwareLength, message, updateStopped));
        }

        private void OnFirmwareUpdateComplete(bool isComplete)
        {
            // All three handlers are detached before the event is raised, so the next update
            // starts with no handlers and must attach them again.
            _firmwareUpdateservice.PacketReceiptConfirmed -=
                OnPacketReceiptConfirmed;
            _firmwareUpdateservice.FirmwareUpdateComplete -=
                OnFirmwareUpdateComplete;
            _firmwareUpdateservice.FirmwareUpdateFailed -=
                OnFirmwareUpdateFailed;
            FirmwareUpdateComplete?.Invoke(this, new FirmwareUpdateCompleteEventArgs(isComplete));
        }

        private void OnFirmwareUpdateFailed(bool isComplete)
        {
            // Cleans up like OnFirmwareUpdateComplete. The outward failure event reuses
            // FirmwareUpdateCompleteEventArgs.
            _firmwareUpdateservice.PacketReceiptConfirmed -=
                OnPacketReceiptConfirmed;
            _firmwareUpdateservice.FirmwareUpdateComplete -=
                OnFirmwareUpdateComplete;
            _firmwareUpdateservice.FirmwareUpdateFailed -=
                OnFirmwareUpdateFailed;
            FirmwareUpdateFailed?.Invoke(this,
                new FirmwareUpdateCompleteEventArgs(isComplete));
        }

        private async void OnPacketCountValueChanged(object sender, GattValueUpdatedEventArgs e)
        {
            Logger.Write(Level.Dev, "BluetoothConnection->OnPacketCountValueChanged: Value changed: " + e.CharacteristicUUID);
            Logger.Write(Level.Dev, "BluetoothConnection->OnPacketCountValueChanged: Value: " + e.Value[0]);
            // The first byte is stored before the characteristic is checked, so it feeds the
            // throttling in OnWriteProgress.
            _confirmedWrittenPackages = e.Value[0];
            if (
                e.CharacteristicUUID.Equals(
                    _timerProtocol.GetCharacteristic(CharacteristicType.PackageCounter).UUID))
            {
                // Waits in 5 ms steps for a running batch to finish, so the comparison below sees
                // the final written count.
                while (_isWriting)
                {
                    await Task.Delay(5);
                }
                // Reads the first two bytes with BitConverter.ToInt16, in the machine's byte
                // order, and starts the next batch only when the timer has confirmed every command
                // written so far. Example: after the first batch the written count is 100, a
                // notification of 100 starts the next batch, and a notification of 60 is ignored.
                if (BitConverter.ToInt16(e.Value, 0) == _writtenCommandsCount)
                {
                    WriteQueuePart();
                }
            }
        }

        /// <summary>
        /// Handles answers to the PIN commands. Only notifications from the timer protocol's Pin
        /// characteristic are considered.
        /// </summary>
        private void OnPinValueChanged(object sender, GattValueUpdatedEventArgs e)
        {
            Logger.Write(Level.Dev, "BluetoothConnection->OnPinValueChanged: Value changed: " + e.CharacteristicUUID);
            if (
                e.CharacteristicUUID.Equals(
                    _timerProtocol.GetCharacteristic(CharacteristicType.Pin).UUID))
            {
                // Success ends the retries, raises PinSuccessful and unsubscribes. For a
                // confirmation it also raises TimerConnected with the encrypted flag set.
                if (e.Value[0] == AConnectionProtocol.PinSuccessful)
                {
                    _tryPinHandlingAgain = false;
                    PinSuccessful?.Invoke(this,
                                    new DeviceConnectionEventArgs(null, _notifyAddress, 0, null, false));
                    _bluetoothService.CharacteristicValueChanged -= OnPinValueChanged;
                    if (_confirmPin)
                    {
                        _confirmPin = false;
                        Logger.Write(Level.Dev, "BluetoothConnection->OnPinValueChanged: Raise connected event.");
                        TimerConnected?.Invoke(this, new DeviceConnectionEventArgs(null,
                                        _notifyAddress, 0, null, true));
                    }
                }
                else if (e.Value[0] == AConnectionProtocol.PinFailed)
                {
                    // Failure ends the retries and raises PinFailed. The handler stays subscribed
                    // until the next PIN call re-subscribes it. Any other first byte leaves the
                    // retry loop running.
                    _tryPinHandlingAgain = false;
                    Logger.Write(Level.Dev, "BluetoothConnection->OnPinValueChanged: Raise pin failed event.");
                    PinFailed?.Invoke(this, new DeviceConnectionEventArgs(null,
                                    _notifyAddress, 0, null, false));
                }
            }
        }
        #endregion
    }
}
