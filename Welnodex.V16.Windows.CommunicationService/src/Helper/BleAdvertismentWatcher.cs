using Welnodex.V16.Core.Interfaces.Utils.Logging;
using System;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Welnodex.V16.Windows.CommunicationService.Helper
{
    /// <summary>
    /// Forwards advertisements from the platform watcher through Received, keeping the service UUID
    /// for the advertisement filter.
    /// </summary>
    public class BleAdvertismentWatcher : IDisposable
    {
        private BluetoothLEAdvertisementWatcher _bleWatcher;
        private Guid _serviceUUID;
        private GattCharacteristicsResult _gattCharacteristicsResult;
        public BluetoothLEManufacturerData BluetoothLEManufacturerData;
        public BluetoothLEAdvertisementDataSection BluetoothLEAdvertisementDataSection;

        public event EventHandler<BluetoothLEAdvertisementReceivedEventArgs> Received;

        /// <summary>
        /// serviceUUUID for Advertisment filter
        /// </summary>
        /// <param name="serviceUUUID"></param>
        public BleAdvertismentWatcher(Guid serviceUUUID)
        {
            _serviceUUID = serviceUUUID;
        }

        public Guid ServiceUUID { get => _serviceUUID; }

        /// <summary>
        /// Starts an active scan for advertisements that carry the service UUID.
        /// </summary>
        public void Start()
        {
            _bleWatcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
            _bleWatcher.AdvertisementFilter.Advertisement.ServiceUuids.Add(_serviceUUID);
            _bleWatcher.Received += OnReceive;
            _bleWatcher.Start();
        }

        /// <summary>
        /// Stops the scan; the watcher stays subscribed until Dispose.
        /// </summary>
        public void Stop()
        {
            _bleWatcher?.Stop();
        }

        /// <summary>
        /// Stops the scan and detaches from the platform watcher.
        /// </summary>
        public void Dispose()
        {
            if (_bleWatcher != null)
            {
                _bleWatcher.Received -= OnReceive;
                _bleWatcher.Stop();
                _bleWatcher = null;
            }
        }

        /// <summary>
        /// Raises Received with this wrapper as sender, so handlers see this object and not the
        /// platform watcher.
        /// </summary>
        private void OnReceive(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            Received?.Invoke(this, args);
        }
    }
}
