using System;

namespace Welnodex.V16.Core.Interfaces.Utils.Connection.Events
{
    /// <summary>
    /// Discovered Event args
    /// </summary>
    public class DeviceDiscoveredEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceDiscoveredEventArgs"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="address">The address.</param>
        public DeviceDiscoveredEventArgs(string name,string address, string service, string nativeMac)
        {
            // This overload never sets TypeID, so it keeps its default of 0.
            DeviceName = name;
            Address = address;
            Service = service;
            _nativeMac = nativeMac;
        }

        /// <summary>
        /// Same as the other constructor, but it also records the type identifier.
        /// </summary>
        public DeviceDiscoveredEventArgs(string name, string address, string service, string nativeMac, int typeID)
        {
            DeviceName = name;
            Address = address;
            Service = service;
            _nativeMac = nativeMac;
            TypeID = typeID;
        }

        /// <summary>
        /// Gets the name of the device.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string DeviceName { get; }
        /// <summary>
        /// Gets the type identifier.
        /// </summary>
        /// <value>
        /// The type identifier.
        /// </value>
        public int TypeID { get; }
        /// <summary>
        /// Gets the address.
        /// </summary>
        /// <value>
        /// The address.
        /// </value>
        public string Address { get; }
        /// <summary>
        /// Gets the service.
        /// </summary>
        /// <value>
        /// The service.
        /// </value>
        public string Service { get; }

        /// <summary>
        /// Kept apart from Address. Neither constructor derives one value from the other, so
        /// callers must pass both.
        /// </summary>
        public string NativeMac => _nativeMac;

        /// <summary>
        /// The native MAC address (ID)
        /// </summary>
        private string _nativeMac;
    }
}
