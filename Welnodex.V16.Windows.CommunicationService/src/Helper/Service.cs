using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Welnodex.V16.Windows.CommunicationService.Helper
{
    internal class Service
    {
        GattDeviceService _service;
        private List<GattCharacteristic> _characteristics;

        internal Guid UUID { get; set; }

        /// <summary>
        /// Create new instance of class Service
        /// </summary>
        /// <param name="service"></param>
        public Service(GattDeviceService service)
        {
            // With a null service, UUID stays Guid.Empty and _service stays null, so
            // EnumerateCharacteristics would throw on that instance.
            if (service != null)
            {
                _service = service;
                UUID = service.Uuid;
            }
        }

        /// <summary>
        /// Asyncronously gets all characteristics of the service and adds them to a list
        /// </summary>
        /// <returns></returns>
        internal async Task EnumerateCharacteristics(bool reconnect)
        {
            // Each call replaces the list, so calling it again never duplicates characteristics.
            _characteristics = new List<GattCharacteristic>();

            if (reconnect)
            {
                // The reconnect path reads synchronously from the characteristics the platform
                // already holds, with no device round trip.
                foreach (GattCharacteristic gc in _service.GetAllCharacteristics())
                {
                    _characteristics.Add(gc);
                }

            }
            else
            {
                GattCharacteristicsResult gResult = await _service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
                // On a failed status the list stays empty without any error; lookups then return
                // null.
                if (gResult.Status == GattCommunicationStatus.Success)
                {

                    foreach (GattCharacteristic dc in gResult.Characteristics)
                    {
                        _characteristics.Add(dc);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a characteristic by its uuid, if there is no characteristic with this
        /// uuid, null ist returned
        /// </summary>
        /// <param name="uuid"></param>
        /// <returns></returns>
        internal GattCharacteristic CharacteristicByUuid(Guid uuid)
        {
            try
            {
                // Returns null when there is no match; if EnumerateCharacteristics was never
                // called the list is null, and the resulting exception is logged and also gives
                // null.
                return _characteristics.FirstOrDefault(c => c.Uuid.Equals(uuid));
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, "Service->CharacteristicByUuid: Error: " + ex.Message);
                return null;
            }
        }

        public void Dispose()
        {
            _service?.Dispose();
        }
    }
}
