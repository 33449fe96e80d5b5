using System;

namespace Welnodex.V16.Core.Interfaces.Utils.Connection.Events
{
    /// <summary>
    /// Device connected event args.
    /// </summary>
    public class DeviceConnectedEventArgs : EventArgs
    {
        #region Public Properties

        /// <summary>
        /// Gets the name of the device.
        /// </summary>
        /// <value>The name of the device.</value>
        public string DeviceName { get; }

        /// <summary>
        /// Gets the bluetooth address.
        /// </summary>
        /// <value>The bluetooth address.</value>
        public string BluetoothAddress { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceConnectedEventArgs"/> class.
        /// </summary>
        /// <param name="name">Name.</param>
        /// <param name="address">Address.</param>
        public DeviceConnectedEventArgs(string name, string address)
        {
            // Name and address are stored exactly as passed; nothing here checks that the address
            // is well formed.
            DeviceName = name;
            BluetoothAddress = address;
        }

        #endregion
    }
}
