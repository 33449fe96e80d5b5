/*
 * Discovers, connects to and exchanges GATT data with Bluetooth LE devices on Windows, and reports
 * the outcome of each step through events rather than return values. A scan starts one
 * advertisement watcher per requested service UUID. Each accepted advertisement is added to both
 * _newDevices and _devices under a static semaphore. After 10 seconds, or when StopBluetoothScan
 * is called, the watchers are disposed and MatchDeviceList reports devices that disappeared.
 * Reads, writes and notification subscriptions all find their characteristic through
 * GetCharacteristic, which needs the device to be in _devices and connected. For firmware update,
 * WaitForUpdateService searches for a new device on the firmware-update service, connects to it,
 * and while _searchingForBootloader is set, ConnectToDevice completes _deviceCompletionTask
 * instead of raising DeviceConnected.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;
using Welnodex.V16.Core.Interfaces.Utils.Connection;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
using Welnodex.V16.Core.Interfaces.Utils.Definitions;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols;
using Welnodex.V16.Windows.CommunicationService.Helper;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Enums;

namespace Welnodex.V16.Windows.CommunicationService.Services
{
	public class BluetoothLEService : IBluetoothLEService
	{
        #region Private Members

        /// <summary>
        /// Static, so it is shared by every instance. It serializes the async void advertisement
        /// handlers and the end-of-scan MatchDeviceList, which could otherwise interleave at their
        /// await points.
        /// </summary>
        private static readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);
        public event EventHandler<DeviceDiscoveredEventArgs> DeviceDiscovered;
        public event EventHandler<DeviceConnectedEventArgs> DeviceConnected;
        public event EventHandler<DeviceConnectionEventArgs> DeviceConnectionFailed;
        public event EventHandler<EventArgs> ScanTimeoutElapsed;
        public event EventHandler<DeviceDisconnectedEventArgs> DeviceDisconnected;
        public event EventHandler<EventArgs> AllDeviceDisconnected;
        public event EventHandler<DeviceDisconnectedEventArgs> DeviceOffline;
        public event EventHandler<ProgressEventArgs> WriteProgress;

        public event EventHandler<GattValueUpdatedEventArgs> CharacteristicValueChanged;
        /// <summary>
        /// Known devices keyed by address string. Every connect, disconnect, read and write looks
        /// the device up here, and at the end of a scan the table can be replaced wholesale by
        /// _newDevices.
        /// </summary>
        Dictionary<string, Device> _devices = new Dictionary<string, Device>();
        /// <summary>
        /// Devices seen during the current scan. It is rebuilt at each scan start and seeded with
        /// the devices that are currently connected.
        /// </summary>
        Dictionary<string, Device> _newDevices = new Dictionary<string, Device>();

        /// <summary>
        /// Addresses already handled during the current scan or bootloader search, so repeated
        /// advertisements are ignored. It is shared by both flows and stays null until
        /// StartBluetoothScan or DiscoverBootloader assigns it.
        /// </summary>
        List<string> _alreadyAddedDevices;
        bool _isScanning;
        /// <summary>
        /// Set while DisconnectAll runs, so StartBluetoothScan refuses to start.
        /// </summary>
        bool _isDisconnecting;
        /// <summary>
        /// Progress denominator for WriteProgress: the queue length minus the overhead count given
        /// to WriteCharacteristicQueue.
        /// </summary>
        int _totalWriteCommandsCount;
        int _writtenCommandsCount;
        /// <summary>
        /// While true, a successful ConnectToDevice completes _deviceCompletionTask instead of
        /// raising DeviceConnected.
        /// </summary>
        bool _searchingForBootloader;

        /// <summary>
        /// Used twice per firmware-update search: OnReceiveBootloader completes it with the
        /// discovered device, then WaitForUpdateService recreates it for ConnectToDevice to
        /// complete with the connected device.
        /// </summary>
        TaskCompletionSource<Device> _deviceCompletionTask;
        /// <summary>
        /// Completed by StopBluetoothScan to end the 10-second scan wait early.
        /// </summary>
        TaskCompletionSource<bool> _tcsScannig;

        #endregion

        #region Public Methods -> IBluetoothLEService

        /// <summary>
        /// Reports true without querying any adapter. With no await, the task is already complete
        /// when it is returned.
        /// </summary>
        public async Task<bool> IsBluetoothEnabled()
        {
            return true;
        }

        public void Refresh()
        {
        }

        public static int DeviceCount()
        {
            // Returns the fixed value 3, whatever _devices contains.
            return 3;
        }

        private int DeviceCounti()
        {
            return 2;
        }

        /// <summary>
        /// Removes a device from the list.
        /// </summary>
        /// <param name="bluetoothAddress">The Bluetooth Address that identifies the device.</param>
        public void RemoveDevice(string bluetoothAddress)
        {
            // An unknown address is ignored. DeviceOffline is raised before the entry is removed,
            // so handlers can still look the device up in _devices.
            if (_devices.ContainsKey(bluetoothAddress))
            {
                Device d = _devices[bluetoothAddress];
                DeviceOffline?.Invoke(this, new DeviceDisconnectedEventArgs(d.DeviceName, d.BluetoothAddress));
                _devices.Remove(bluetoothAddress);
            }
        }

        /// <summary>
        /// Probes whether the device enumeration API can be used by creating a watcher that is
        /// never started. Any exception from the creation yields false.
        /// </summary>
        public bool CheckConnectionSupport()
        {
            bool runtimeOs = true;

            try
            {
                DeviceInformation.CreateWatcher();
            }
            catch (Exception)
            {
                runtimeOs = false;
            }
            return runtimeOs;
        }

        /// <summary>
        /// Starts the Bluetooth Scan for new devices.
        /// </summary>
        public async void StartBluetoothScan(List<Guid> devicesToScan)
        {
            // Re-entrant calls return silently with no event, so only the scan already running
            // will raise ScanTimeoutElapsed.
            if (_isScanning || _isDisconnecting)
                return;

            _isScanning = true;
            // Fresh per-scan state. _newDevices must be emptied before AddConnectedDevices seeds
            // it.
            _newDevices = new Dictionary<string, Device>();
            _alreadyAddedDevices = new List<string>();
            _tcsScannig = new TaskCompletionSource<bool>();

            // Connected devices count as present in this scan even without a new advertisement,
            // and they are re-announced through DeviceDiscovered.
            AddConnectedDevices();

            var bleWatchers = new List<BleAdvertismentWatcher>();

            // One watcher per service UUID. An empty list starts none, and the scan simply waits
            // out its timeout.
            foreach (Guid g in devicesToScan)
            {
                var bleWatcher = new BleAdvertismentWatcher(g);
                bleWatcher.Received += OnReceiveBleAdvertisement;
                bleWatchers.Add(bleWatcher);
                bleWatcher.Start();
            }

            // The result is discarded, so StartBluetoothScan returns as soon as the watchers are
            // running. Cleanup runs later on this background task.
            _ = Task.Factory.StartNew(async () =>
            {
                // Ends after 10000 ms or when StopBluetoothScan completes _tcsScannig, whichever
                // comes first.
                await Task.WhenAny(_tcsScannig.Task, Task.Delay(10000));
                foreach (BleAdvertismentWatcher watcher in bleWatchers)
                {
                    // Unsubscribing before disposing keeps any further advertisements from
                    // reaching the handler.
                    watcher.Received -= OnReceiveBleAdvertisement;
                    watcher.Dispose();
                }

                // Waits for any advertisement handler still in progress, so the device lists are
                // not compared while they are being changed.
                await Semaphore.WaitAsync();
                try
                {
                    MatchDeviceList();
                }
                finally
                {
                    Semaphore.Release();
                }
                // Raised with null sender and args on both timeout and early stop. _isScanning is
                // cleared only afterwards, so a scan started from a handler of this event is
                // rejected.
                ScanTimeoutElapsed?.Invoke(null, null);
                _isScanning = false;
            });
        }

        /// <summary>
        /// Compares counts only. Because new devices are added to both tables, a count difference
        /// means devices were not seen again. Example: _devices {A,B,C} and a scan that sees A and
        /// C give counts 3 and 2, so B is reported offline (unless connected) and _devices becomes
        /// {A,C}.
        /// </summary>
        private void MatchDeviceList()
        {
            if (_devices.Count != _newDevices.Count)
            {
                foreach (KeyValuePair<string, Device> d in _devices)
                {
                    // Devices connected after the seeding step are also spared from the offline
                    // report.
                    if (!_newDevices.ContainsKey(d.Key) && !IsConnectedTo(d.Key))
                    {
                        DeviceOffline?.Invoke(this, new DeviceDisconnectedEventArgs(d.Value.DeviceName, d.Key));
                    }
                }
                // Replaces the reference, so devices not seen in this scan are dropped. Connected
                // devices survive because they were seeded.
                _devices = _newDevices;
            }
        }

        private void AddConnectedDevices()
        {
            foreach (KeyValuePair<string, Device> dKeyValuePair in _devices)
            {
                if (dKeyValuePair.Value.IsConnected)
                {
                    Device d = dKeyValuePair.Value;
                    // Add would throw on a duplicate key, but _newDevices was emptied just before
                    // and _devices keys are unique.
                    _newDevices.Add(dKeyValuePair.Key, d);
                    // Unlike the advertisement path, this announcement carries no device-type
                    // byte.
                    DeviceDiscovered?.Invoke(this, new DeviceDiscoveredEventArgs(d.DeviceName, d.BluetoothAddress, d.ScanedServiceUuid.ToString(), null));
                }
            }
        }

        /// <summary>
        /// Copies the buffer byte by byte into an array of the same length; an empty buffer yields
        /// an empty array. No text decoding takes place.
        /// </summary>
        public byte[] RetrieveBytesFromUtf8IBuffer(IBuffer theBuffer)
        {
            using (DataReader dataReader = DataReader.FromBuffer(theBuffer))
            {
                var value = new byte[theBuffer.Length];
                for (uint i = 0; i < theBuffer.Length; i++)
                {
                    byte byteData = dataReader.ReadByte();
                    value.SetValue(byteData, i);
                }
                return value;
            }
        }

        /// <summary>
        /// Async void handler. Every exit path, including the early returns, releases the semaphore
        /// in finally.
        /// </summary>
        private async void OnReceiveBleAdvertisement(object sender, BluetoothLEAdvertisementReceivedEventArgs btAdv)
        {
            await Semaphore.WaitAsync();
            try
            {
                // The numeric address as a decimal string, used only for the duplicate check
                // against _alreadyAddedDevices.
                string bluetoothAddress = btAdv.BluetoothAddress.ToString();

                // Advertisements without data sections are dropped.
                if (btAdv.Advertisement.DataSections == null || btAdv.Advertisement.DataSections.Count < 1)
                {
                    return;
                }

                // The first data section is the serial number. When it is the only section, it
                // also serves as the device-type data.
                byte[] serialNumber = RetrieveBytesFromUtf8IBuffer(btAdv.Advertisement.DataSections?.ElementAt(0).Data);
                byte[] deviceType = new byte[1];
                if (btAdv.Advertisement.DataSections.Count < 2)
                {
                    deviceType = serialNumber;
                }
                else
                {
                    deviceType = RetrieveBytesFromUtf8IBuffer(btAdv.Advertisement.DataSections?.ElementAt(1).Data);
                }

                // At least 9 bytes are required because the byte at index 8 is passed to
                // DeviceDiscovered. An 8-byte section is rejected and a 9-byte one accepted.
                if (deviceType == null || deviceType.Length <= 8)
                {
                    return;
                }

                // The address is recorded before the device lookup is awaited, so it is not
                // retried during this scan even if the lookup fails.
                if (_alreadyAddedDevices.Contains(bluetoothAddress))
                {
                    return;
                }
                _alreadyAddedDevices.Add(bluetoothAddress);

                // read details of the bluetooth device
                BluetoothLEDevice bluetoothLeDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(btAdv.BluetoothAddress);
                // If no device or no DeviceInformation comes back, the advertisement is dropped
                // silently.
                if (bluetoothLeDevice?.DeviceInformation != null)
                {
                    Device device = new Device(bluetoothLeDevice.DeviceInformation);
                    // ScanedServiceUuid is taken from the watcher that raised the advertisement.
                    // This handler must therefore only be subscribed to BleAdvertismentWatcher
                    // instances.
                    if (!_newDevices.ContainsKey(device.BluetoothAddress))
                    {
                        device.ScanedServiceUuid = ((BleAdvertismentWatcher)sender).ServiceUUID;
                        _newDevices.Add(device.BluetoothAddress, device);
                        if (!_devices.ContainsKey(device.BluetoothAddress))
                        {
                            // A failed insertion into _devices is logged instead of aborting the
                            // handler, so DeviceDiscovered is still raised.
                            try
                            {
                                _devices.Add(device.BluetoothAddress, device);
                                Logger.Write(Level.Info, "BluetoothLEService->OnReceiveBleAdvertisement: Device add to device list: " + bluetoothLeDevice.DeviceInformation.Name);
                            }
                            catch (Exception ex)
                            {
                                Logger.Write(Level.Error, "BluetoothLEService->OnReceiveBleAdvertisement: Error: " + ex.Message);
                            }
                        }
                    }

                    // invoke our event
                    GattDeviceService.GetDeviceSelectorFromUuid(device.ScanedServiceUuid);
                    // Raised for every newly seen address, even when the device was already in
                    // _newDevices or _devices, and it passes the byte at index 8 of the
                    // device-type data.
                    DeviceDiscovered?.Invoke(this, new DeviceDiscoveredEventArgs(device.DeviceName, device.BluetoothAddress, device.ScanedServiceUuid.ToString(), null, deviceType[8]));
                }
            }
            finally
            {
                Semaphore.Release();
            }
        }

        public void StopBluetoothScan()
        {
            // Only signals the background task. The watchers are disposed and MatchDeviceList runs
            // asynchronously, with ScanTimeoutElapsed marking the end.
            if (_isScanning)
            {
                _tcsScannig?.TrySetResult(true);
            }
        }

        /// <summary>
        /// Determines whether the object is connected to the device with the specified Bluetooth Address.
        /// </summary>
        public bool IsConnectedTo(string bluetoothAddress)
        {
            // True only if the address is known and the device reports connected; an unknown
            // address gives false.
            return _devices.ContainsKey(bluetoothAddress) && _devices[bluetoothAddress].IsConnected ? true : false;
        }

        /// <summary>
        /// Connects to the device with the specified Bluetooth Address.
        /// </summary>
        public async void ConnectToDevice(string bluetoothAddress)
        {
            // Async void, so callers learn the outcome only through events. An unknown address or
            // a failed Connect raises DeviceConnectionFailed with a null name.
            if (_devices.ContainsKey(bluetoothAddress))
            {
                Device device = _devices[bluetoothAddress];
                if (device != null && await device.Connect())
                {
                    // During a firmware-update search, success goes to the awaiting
                    // WaitForUpdateService instead of raising DeviceConnected.
                    if (_searchingForBootloader)
                    {
                        _deviceCompletionTask?.TrySetResult(device);
                    }
                    else
                    {
                        DeviceConnected?.Invoke(this, new DeviceConnectedEventArgs(device.DeviceName, device.BluetoothAddress));
                    }
                    return;
                }
            }
			DeviceConnectionFailed?.Invoke(this, new DeviceConnectionEventArgs(null, bluetoothAddress));
        }

        /// <summary>
        /// Disconnects the device.
        /// </summary>
        /// <param name="bluetoothAddress">The Bluetooth Address that identifies the device.</param>
        public async void DisconnectDevice(string bluetoothAddress)
        {
            // An unknown address raises nothing.
            if (_devices.ContainsKey(bluetoothAddress))
            {
                Device device = _devices[bluetoothAddress];
                device.Disconnect();
                // Polls every 100 ms until the device reports disconnected. There is no time
                // limit, so DeviceDisconnected is raised only once the flag actually drops.
                while (device.IsConnected)
                {
                    await Task.Delay(100);
                }
                DeviceDisconnected?.Invoke(this, new DeviceDisconnectedEventArgs(device.DeviceName, device.BluetoothAddress));
            }
        }

        /// <summary>
        /// Disconnects all devices.
        /// </summary>
        public async void DisconnectAll()
        {
            _isDisconnecting = true;
            // Devices are disconnected one after another, each fully before the next.
            foreach (Device device in _devices.Values)
            {
                if (device.IsConnected)
                {
                    device.Disconnect();
                    while (device.IsConnected)
                    {
                        await Task.Delay(100);
                    }
                }
            }
            _isDisconnecting = false;

            // Raised with null args once every connected device has dropped.
            AllDeviceDisconnected?.Invoke(this, null);
        }

        public void RemoveBootloaderDevices()
        {
            try
            {
                // Collect updatenotifiers
                List<string> _bootloaders = new List<string>();
                // Addresses are collected first because RemoveDevice changes _devices, which must
                // not be modified while it is being enumerated. The name match is exact and
                // case-sensitive.
                foreach (KeyValuePair<string,Device> _scannedDevice in _devices)
                {
                    if (_scannedDevice.Value.DeviceName.Equals("TimerUpdate"))
                        _bootloaders.Add(_scannedDevice.Value.BluetoothAddress);
                }

                // remove updatenotifiers
                foreach (string updatenotifierAddress in _bootloaders)
                {
                    // Each removal raises DeviceOffline.
                    RemoveDevice(updatenotifierAddress);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, "BluetoothLEService->RemoveBootloaderDevices: " + ex.ToString());
            }
        }

        /// <summary>
        /// Subscribe to value changed events for the specified service and characteristic.
        /// </summary>
        /// <param name="bluetoothAddress">The Bluetooth Address that identifies the device.</param>
        /// <param name="serviceUUID">The UUID of the service.</param>
        /// <param name="characteristicUUID">The UUID of the characteristic.</param>
        public async Task<bool> EnableValueChanged(string bluetoothAddress, Guid serviceUUID, Guid characteristicUUID)
        {
            // Returns false for an unknown or disconnected device, a missing characteristic, no
            // Notify property, or a failed descriptor write.
            GattCharacteristic characteristic = await GetCharacteristic(bluetoothAddress, serviceUUID, characteristicUUID);
            if (characteristic != null && characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
            {
                if (await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify) == GattCommunicationStatus.Success)
                {
                    // The handler is attached only after the device has accepted the notify
                    // configuration.
                    characteristic.ValueChanged += OnValueChanged;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unsubscribe from the value changed events.
        /// </summary>
        /// <param name="bluetoothAddress">The Bluetooth Address that identifies the device.</param>
        /// <param name="serviceUUID">The UUID of the service.</param>
        /// <param name="characteristicUUID">The UUID of the characteristic.</param>
        public async void DisableValueChanged(string bluetoothAddress, Guid serviceUUID, Guid characteristicUUID)
        {
            // Only detaches the handler; the notify descriptor on the device is left unchanged.
            GattCharacteristic characteristic = await GetCharacteristic(bluetoothAddress, serviceUUID, characteristicUUID);
            if (characteristic != null && characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
            {
                characteristic.ValueChanged -= OnValueChanged;
            }
        }

        /// <summary>
        /// Writes the value to the specified characteristic.
        /// </summary>
        /// <param name="writeCommand">The data to be written.</param>
        /// <returns>A task with a boolean result indicating whether the operation was successful.</returns>
        public async Task<bool> WriteCharacteristic(ICharacteristicWriteCommand writeCommand)
        {
            return await WriteCharacteristicToDevice(writeCommand);
        }

        public async Task<bool> WriteCharacteristicQueue(Queue<ICharacteristicWriteCommand> queue, int overheadCount)
        {
            // The delay also precedes the first write.
            int DELAY_BEETWEEN_TO_WRITE_COMMANDS = 350;
            
            if (queue != null && queue.Count > 0)
            {
                // Example: 12 queued commands with overheadCount 2 give a total of 10, while the
                // written count can reach 12.
                _totalWriteCommandsCount = queue.Count - overheadCount;
                _writtenCommandsCount = 0;
                // Stops at the first failed or throwing write and returns false. Commands already
                // dequeued are gone, and the rest stay in the queue.
                while (queue.Count > 0)
                {
                    try
                    {
                        await Task.Delay(DELAY_BEETWEEN_TO_WRITE_COMMANDS);
                        if (!await WriteCharacteristicToDevice(queue.Dequeue()))
                        {
                            return false;
                        }
                    }
                    catch(Exception e)
                    {
                        Logger.Write(Level.Error, "BluetoothLEService->WriteCharacteristicQueue: Error: " + e.Message);
                        return false;
                    }
                }

                return true;
            }
            // A null or empty queue yields false.
            return false;
        }

        public async Task<byte[]> ReadSettingsCharacteristic(IConnectionProtocol protocol, string bluetoothAddress, CharacteristicType type)
        {
            // Same read with the parameters in the other order.
            return await ReadSettingsCharacteristic(bluetoothAddress, protocol, type);
        }

        public async Task<byte[]> ReadMemoryCharacteristic(IConnectionProtocol protocol, string bluetoothAddress, CharacteristicType type)
        {
            // Reads from the protocol's memory service rather than its config service.
            return await ReadCharacteristicWithTimeout(bluetoothAddress, protocol.MemoryService, protocol.GetCharacteristic(type).UUID);
        }

        public async Task<byte[]> ReadSettingsCharacteristic(string bluetoothAddress, IConnectionProtocol protocol, CharacteristicType type)
        {
            return await ReadCharacteristicWithTimeout(bluetoothAddress, protocol.ConfigService, protocol.GetCharacteristic(type).UUID);
        }

        public async Task<byte[]> ReadBootloaderVersionCharacteristic(string bluetoothAddress)
        {
            return await ReadCharacteristicWithTimeout(bluetoothAddress, AConnectionProtocol.FirmwareUpdateService, AConnectionProtocol.DFUVersion.UUID);
        }

        public async Task<byte[]> ReadBootloaderTimerTypeCharacteristic(string bluetoothAddress)
        {
            try
            {
                // Any exception, including the TimeoutException from the wrapper, becomes null.
                return await ReadCharacteristicWithTimeout(bluetoothAddress, AConnectionProtocol.FirmwareUpdateService, AConnectionProtocol.TimerType.UUID);
            }
            catch (Exception)
            {
                return null;
            }
        }

        async Task<byte[]> ReadCharacteristicWithTimeout(string bluetoothAddress, Guid serviceUUID, Guid characteristicUUID)
        {
            Task<byte[]> characteristicReadTask = ReadCharacteristic(bluetoothAddress, serviceUUID, characteristicUUID);

            // Races the read against Const.RECEIVE_TIMEOUT. On timeout the read keeps running
            // unobserved, and the caller gets TimeoutException instead of null.
            if (await Task.WhenAny(characteristicReadTask, Task.Delay(Const.RECEIVE_TIMEOUT)) == characteristicReadTask)
            {
                // Reading Result is non-blocking here because the task has already completed.
                return characteristicReadTask.Result;
            }
            else
            {
                throw new TimeoutException();
            }
        }

        /// <summary>
        /// Returns null for a missing characteristic, a non-success status, or an exception.
        /// Uncached forces the value to be read from the device.
        /// </summary>
        async Task<byte[]> ReadCharacteristic(string bluetoothAddress, Guid serviceUUID, Guid characteristicUUID)
        {
            try
            {
                GattCharacteristic characteristic = await GetCharacteristic(bluetoothAddress, serviceUUID, characteristicUUID);
                if (characteristic != null)
                {
                    GattReadResult result = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                    if (result.Status == GattCommunicationStatus.Success && result.Value != null)
                    {
                        byte[] data = new byte[result.Value.Length];
                        DataReader.FromBuffer(result.Value).ReadBytes(data);
                        return data;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write(Level.Error, "BluetoothLEService->ReadCharacteristic: " + e.Message);
                // Waiting one millisecond past the timeout makes the wrapper's delay finish first.
                // Example: with timeout T, a read that throws at once completes at T+1 or later,
                // so WhenAny picks the delay and a TimeoutException is thrown instead of null.
                await Task.Delay(Const.RECEIVE_TIMEOUT + 1);
            }

            return null;
        }

        /// <summary>
        /// Connects to the bootloader device using a new BleWatcher.
        /// </summary>
        async Task<Device> DiscoverBootloader()
        {
            // Replaces the duplicate list also used by the scan handler.
            _alreadyAddedDevices = new List<string>();
            _deviceCompletionTask = new TaskCompletionSource<Device>();
            var bleWatcher = new BleAdvertismentWatcher(AConnectionProtocol.FirmwareUpdateService);

            bleWatcher.Received += OnReceiveBootloader;
            bleWatcher.Start();

            // Waits up to 10000 ms for OnReceiveBootloader to report a new device.
            await Task.WhenAny(_deviceCompletionTask.Task, Task.Delay(10000));

            bleWatcher.Received -= OnReceiveBootloader;
            bleWatcher.Stop();

            // The result is read only when the task has completed; otherwise null.
            return _deviceCompletionTask.Task.IsCompleted ? _deviceCompletionTask.Task.Result : null;
        }

        /// <summary>
        /// Received event from the BleWatcher. Parses the Received DeviceInformation and tries to connect to the device.
        /// </summary>
        async void OnReceiveBootloader(object sender, BluetoothLEAdvertisementReceivedEventArgs btAdv)
        {
            await Semaphore.WaitAsync();
            try
            {
                string bluetoothAddress = btAdv.BluetoothAddress.ToString();
                // Each address is handled once per search.
                if (_alreadyAddedDevices.Contains(bluetoothAddress))
                {
                    return;
                }
                Logger.Write(Level.Info, "BluetoothLEService->OnReceiveBootloader: Bootloader found: " + bluetoothAddress);

                _alreadyAddedDevices.Add(bluetoothAddress);

                // read details of the bluetooth device
                BluetoothLEDevice bluetoothLeDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(btAdv.BluetoothAddress);
                if (bluetoothLeDevice?.DeviceInformation != null)
                {
                    Device device = new Device(bluetoothLeDevice.DeviceInformation);
                    // Only devices missing from _devices count as the update device. A second
                    // qualifying address would make SetResult throw; that exception is caught and
                    // logged below.
                    if (!_devices.ContainsKey(device.BluetoothAddress))
                    {
                        _deviceCompletionTask.SetResult(device);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write(Level.Error, "BluetoothLEService->OnReceiveBleAdvertisement: Error: " + e.Message);
            }
            finally
            {
                Semaphore.Release();
            }
        }

        #endregion

        #region Private Methods -> Write

        /// <summary>
        /// Writes the value to the specified characteristic.
        /// </summary>
        /// <param name="writeCommand">The data to be written.</param>
        /// <returns>A task with a boolean result indicating whether the operation was successful.</returns>
        async Task<bool> WriteCharacteristicToDevice(ICharacteristicWriteCommand writeCommand)
        {
            // A non-throwing write that fails still advances the progress counter and returns
            // false.
            bool success = false;
            try
            {
                GattCharacteristic characteristic = await GetCharacteristic(writeCommand.BluetoothAddress, writeCommand.ServiceUUID, writeCommand.CharacteristicUUID);
                if (characteristic != null)
                {
                    using (DataWriter dataWriter = new DataWriter())
                    {
                        dataWriter.WriteBytes(writeCommand.Data);

                        GattWriteResult result = await characteristic.WriteValueWithResultAsync(dataWriter.DetachBuffer());
                        if (result.Status == GattCommunicationStatus.Success)
                        {
                            success = true;
                        }
                    }
                }

                _writtenCommandsCount++;
                UpdateWriteProgress();

                return success;
            }
            catch (Exception e)
            {
                // An exception counts as success only for a single-byte write of 0x05 with exactly
                // that HResult, and only then is progress advanced. Other exceptions are logged
                // and return false.
                if (IsErrorAfterReset(writeCommand.Data, e.HResult))
                {
                    _writtenCommandsCount++;
                    UpdateWriteProgress();
                    return true;
                }
                else
                {
                    Logger.Write(Level.Error, "BluetoothLEService->WriteCharacteristicToDevice: Error: " + e.Message);
                    return false;
                }
            }
        }

        bool IsErrorAfterReset(byte[] writeCommandData, int hResult)
        {
            // All three conditions must hold: length 1, value 0x05, and that specific HResult.
            return writeCommandData.Length == 1 && writeCommandData[0] == 0x05 && hResult == -2147467260;
        }

        #endregion

        #region Private Methods -> Helper

        /// <summary>
        /// Returns the service and characterisitc if connected to the device with the specified Bluetooth Address.
        /// </summary
        /// <param name="bluetoothAddress">The Bluetooth Address that identifies the device.</param>
        /// <param name="serviceUUID">The UUID of the service.</param>
        /// <param name="characteristicUUID">The UUID of the characteristic.</param>
        /// <returns>A task with a GattCharacteristic result, if success null otherwise.</returns>
        async Task<GattCharacteristic> GetCharacteristic(string bluetoothAddress, Guid servicUUID, Guid characteristicUUId)
        {
            // Returns null for an unknown or disconnected device, a missing service or
            // characteristic, or any exception, which is swallowed.
            GattCharacteristic characteristic = null;

            if (!_devices.ContainsKey(bluetoothAddress))
            {
                return null;
            }

            Device device = _devices[bluetoothAddress];
            if (!device.IsConnected)
            {
                return null;
            }

            try
            {
                // get the service from the device
                Service service = device?.ServiceByUuid(servicUUID);
                if (service != null)
                {
                    // get the characteristic from the service
                    characteristic = service.CharacteristicByUuid(characteristicUUId);
                }
            }
            catch (Exception)
            {
            }
            return characteristic;
        }

        /// <summary>
        /// Invokes the WriteProgress event.
        /// </summary>
        void UpdateWriteProgress()
        {
            // Reports the total and the written count; the written count may exceed the total when
            // overhead commands were excluded from it.
            WriteProgress?.Invoke(this, new ProgressEventArgs(_totalWriteCommandsCount, _writtenCommandsCount));
        }

        /// <summary>
        /// Invokes the ValueChanged event.
        /// </summary>
        void OnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // The value is copied only when someone is subscribed, and it is passed on with the
            // UUID of the characteristic that changed.
            if (CharacteristicValueChanged != null)
            {
                byte[] data = new byte[args.CharacteristicValue.Length];
                DataReader.FromBuffer(args.CharacteristicValue).ReadBytes(data);
                CharacteristicValueChanged(this, new GattValueUpdatedEventArgs(sender.Uuid, data));
            }
        }

        #endregion

        #region DFU

        public async Task<string> WaitForUpdateService(string bluetoothAddress)
        {
            // Set before discovery so the connection step below completes _deviceCompletionTask
            // instead of raising DeviceConnected.
            _searchingForBootloader = true;

            Device updateService = await DiscoverBootloader();
            if (updateService != null)
            {
                // A fresh source is needed because the discovery result has already completed the
                // previous one.
                _deviceCompletionTask = new TaskCompletionSource<Device>();
                Logger.Write(Level.Info, "BluetoothLEService->WaitForUpdateService: Bootloader found: " + updateService.BluetoothAddress);

                // Registers the device so that ConnectToDevice and GetCharacteristic can find it.
                _devices.Add(updateService.BluetoothAddress, updateService);
                // Not awaited, since the method is async void. On success it completes
                // _deviceCompletionTask; on failure it raises DeviceConnectionFailed, and the wait
                // below runs its full 10000 ms.
                ConnectToDevice(updateService.BluetoothAddress);

                await Task.WhenAny(_deviceCompletionTask.Task, Task.Delay(10000));

                _searchingForBootloader = false;

                // Returns the connected device's address, or an empty string if the connection did
                // not complete in time.
                return _deviceCompletionTask.Task.IsCompleted && _deviceCompletionTask.Task.Result != null ? _deviceCompletionTask.Task.Result.BluetoothAddress : "" ;
            }

            _searchingForBootloader = false;
            // An empty string also results when no new device was discovered.
            return "";
        }
        #endregion
    }
}
