/*
 * Represents one Bluetooth LE peripheral, built either from an enumerated DeviceInformation or
 * from an already opened BluetoothLEDevice, and holds its GATT services. Connect opens the device
 * by its id, reads the services uncached, wraps each in a Service that enumerates its
 * characteristics, and keeps them in the list that ServiceByUuid searches. Disconnect disposes
 * those services and the device handle and empties the list, so a later Connect reads the device
 * again.
 */
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;

namespace Welnodex.V16.Windows.CommunicationService.Helper
{
    internal class Device
    {
        private DeviceInformation _deviceInfo;
        private string _deviceName;
        private string _bluetoothAddress;
        private List<Service> _services;
        private Guid _scanedServiceUuid;
        /// <summary>
        /// Null for a device built from DeviceInformation until Connect opens it, and null again
        /// after Disconnect or an exception in Connect; IsConnected reads false while it is null.
        /// </summary>
        private BluetoothLEDevice _bleDevice;

        /// <summary>
        /// Get friendly name
        /// </summary>
        public string DeviceName
        {
            get { return _deviceName; }
        }

        /// <summary>
        /// Get bluetooth address
        /// </summary>
        public string BluetoothAddress
        {
            get { return _bluetoothAddress; }
        }

        /// <summary>
        /// Get device id
        /// </summary>
        public string ID
        {
            // This id is also the key Connect passes to FromIdAsync.
            get { return _deviceInfo.Id; }
        }

        /// <summary>
        /// Returns true if Bluetooth device is connected
        /// </summary>
        public bool IsConnected
        {
            get { return _bleDevice?.ConnectionStatus == BluetoothConnectionStatus.Connected; }
        }

        public Guid ScanedServiceUuid { get => _scanedServiceUuid; set => _scanedServiceUuid = value; }

        #region public methods

        /// <summary>
        /// Create new instance of class Device
        /// </summary>
        /// <param name="deviceInfo"></param>
        public Device(DeviceInformation deviceInfo)
        {
            _deviceInfo = deviceInfo;
            _services = new List<Service>();
            _deviceName = _deviceInfo.Name;
            // On an id the address cannot be taken from, the address is the empty string rather
            // than an exception.
            _bluetoothAddress = BluetoothAddressFromId(_deviceInfo.Id);
        }

        /// <summary>
        /// Create new instance of class Device
        /// </summary>
        /// <param name="bleDevice"></param>
        public Device(BluetoothLEDevice bleDevice)
        {
            _bleDevice = bleDevice;
            // The information is taken from the opened device, so both constructors derive name
            // and address the same way.
            _deviceInfo = bleDevice.DeviceInformation;
            _services = new List<Service>();
            _deviceName = _deviceInfo.Name;
            _bluetoothAddress = BluetoothAddressFromId(_deviceInfo.Id);
        }

        /// <summary>
        /// Returns a Service of the BluetoothLEDevice with the given uuid
        /// </summary>
        /// <param name="uuid"></param>
        /// <returns></returns>
        internal Service ServiceByUuid(Guid uuid)
        {
            try
            {
                // Returns the first service whose UUID matches, or null when none does, as also
                // before Connect has filled the list.
                return _services.FirstOrDefault(s => s.UUID.Equals(uuid));
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, "Device->ServiceByUuid: Error: " + ex.Message);
                return null;
            }
        }

        private string BluetoothAddressFromId(string deviceInfoId)
        {
            string btAddress = "";
            try
            {
                // Takes the second dash-separated part of the id and upper-cases it, so an id
                // "x-aa:bb" gives "AA:BB"; an id with no dash throws IndexOutOfRangeException,
                // which is logged and leaves the empty string.
                btAddress = deviceInfoId.Split('-')[1].ToUpper();
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, "Device->BluetoothAddressFromId: Error: " + ex.Message);
            }
            return btAddress;
        }

        /// <summary>
        /// Connects to the Bluetooth device and builds the service list
        /// </summary>
        /// <returns></returns>
        public async Task<bool> Connect()
        {
            // Two nested retry loops: the inner one tries up to 5 times, one second apart, when
            // the device cannot be opened or its service query fails, then returns false; the
            // outer one restarts, up to 3 times, only when an exception is thrown.
            int retryPowerCycle = 0;
            int retryDisconnected = 0;

            do
            {
                try
                {
                    // A live connection that already has services is returned as is, without
                    // querying the device.
                    if (IsConnected && _services.Count > 0)
                        return true;

                    // Reset so each restart after an exception gets the full 5 inner attempts.
                    retryDisconnected = 0;

                    do
                    {
                        _bleDevice = await BluetoothLEDevice.FromIdAsync(_deviceInfo.Id);
                        if (_bleDevice != null)
                        {
                            // Uncached makes the services be read from the device rather than from
                            // the system cache.
                            GattDeviceServicesResult gattServicesResult = await _bleDevice.GetGattServicesAsync(BluetoothCacheMode.Uncached);

                            if (gattServicesResult.Status == GattCommunicationStatus.Success)
                            {
                                IReadOnlyList<GattDeviceService> services = gattServicesResult.Services;
                                Logger.Write(Level.Info, $"{nameof(Device)}->{nameof(Connect)}: {services.Count} services found");
                                foreach (GattDeviceService service in services)
                                {
                                    Service deviceService = new Service(service);
                                    // With false the Service also reads its characteristics
                                    // uncached; it is awaited before the service is added, so
                                    // lookups see complete services.
                                    await deviceService.EnumerateCharacteristics(false);
                                    _services.Add(deviceService);
                                }
                                return true;
                            }
                            else
                            {
                                // The failed handle is released; the next attempt opens a fresh
                                // one with FromIdAsync.
                                _bleDevice?.Dispose();
                                Logger.Write(Level.Info, "Device->Connect: Device " + gattServicesResult.Status.ToString());
                            }
                        }
                        retryDisconnected++;
                        //wait for 1 second before retry
                        await System.Threading.Tasks.Task.Delay(1000);
                    } while (retryDisconnected < 5);
                    return false;
                }
                catch (Exception ex)
                {
                    retryPowerCycle++;
                    //wait for 1 second before retry
                    await System.Threading.Tasks.Task.Delay(1000);
                    // Dropping the handle makes IsConnected read false, so the next pass opens the
                    // device anew.
                    _bleDevice?.Dispose();
                    _bleDevice = null;
                    Logger.Write(Level.Error, "Device->Connect: Error: " + ex.Message);
                }
            } while (retryPowerCycle < 3);

            // Reached only after the third exception.
            return false;
        }

        /// <summary>
        /// Tries to disconnect gracefully from the device and removes all references to the object
        /// </summary>
        internal void Disconnect()
        {
            // Each Service releases its GATT service before the list is cleared.
            foreach (Service s in _services)
            {
                s.Dispose();
            }
            // With the list empty the early return in Connect is not taken, so the next Connect
            // queries the device again.
            _services.Clear();
            _bleDevice?.Dispose();
            _bleDevice = null;
        }
        #endregion
    }
}
