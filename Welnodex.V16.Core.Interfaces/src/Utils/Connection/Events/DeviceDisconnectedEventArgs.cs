/*
 * Passes the name and address of a disconnected device to event handlers; both are set once in the
 * constructor.
 */
using System;

namespace Welnodex.V16.Core.Interfaces.Utils.Connection.Events
{
    public class DeviceDisconnectedEventArgs : EventArgs
    {
        public DeviceDisconnectedEventArgs(string name, string address)
        {
            DeviceName = name;
            _address = address;
        }

        public string DeviceName { get; }
        public string Address => _address;

        private string _address;

    }
}
