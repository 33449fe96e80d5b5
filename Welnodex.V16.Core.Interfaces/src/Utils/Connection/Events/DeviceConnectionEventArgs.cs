using System;
using Welnodex.V16.Core.Interfaces.Common;

namespace Welnodex.V16.Core.Interfaces.Utils.Connection.Events
{
    /// <summary>
    /// Device connection event arguments.
    /// </summary>
    public class DeviceConnectionEventArgs : EventArgs
    {
        #region Public Properties

        /// <summary>
        /// Gets the name of the device.
        /// </summary>
        /// <value>The name of the device.</value>
        public string TimerName { get; }

        /// <summary>
        /// Gets the bluetooth address.
        /// </summary>
        /// <value>The bluetooth address.</value>
        public string BluetoothAddress { get; }

        /// <summary>
        /// Gets the message.
        /// </summary>
        /// <value>The message.</value>
        public string Message { get; }

        /// <summary>
        /// Gets the rotation count.
        /// </summary>
        /// <value>The rotation count.</value>
        public int RotationCount { get; }

        /// <summary>
        /// Gets a value indicating whether this device has active pin handling.
        /// </summary>
        /// <value><c>true</c> if this instance has active pin handling; otherwise, <c>false</c>.</value>
        public bool NewPinHandling { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceConnectionEventArgs"/> class.
        /// </summary>
        /// <param name="name">Timer Name</param>
        /// <param name="address">Bluetooth Address</param>
        /// <param name="rotationCount">Rotation Count</param>
        /// <param name="message">Status Message</param>
        public DeviceConnectionEventArgs(string name, string address, int rotationCount = 0, string message = null, bool newPinHandling = false)
        {
            // Only name and address are required; the rest default to rotation count 0, no message
            // and the old PIN handling.
            TimerName = name;
            BluetoothAddress = address;
            RotationCount = rotationCount;
            Message = message;
            NewPinHandling = newPinHandling;
        }

        #endregion
    }
}
