/*
 * Carries a device name with its current and server firmware version strings, all set once in the
 * constructor; the private setters keep handlers from changing them.
 */
using System;

namespace Welnodex.V16.Core.Interfaces.Utils.Connection.Events
{
    public class FirmwareUpdateAvailableEventArgs : EventArgs
    {
        public string DeviceName { get; private set; }
        public string CurrentVersion { get; private set; }
        public string ServerVersion { get; private set; }

        public FirmwareUpdateAvailableEventArgs(string deviceName, string currentVersion, string serverVersion)
        {
            DeviceName = deviceName;
            CurrentVersion = currentVersion;
            ServerVersion = serverVersion;
        }
    }
}
