using System;

namespace Welnodex.V16.Windows.PresentationUtility.Helpers
{
    /// <summary>
    /// Answers what the running Windows version offers.
    /// </summary>
    public static class WindowsVersion
    {
        /// <summary>
        /// True on Windows 10 and later, the versions whose Bluetooth LE API the program uses.
        /// </summary>
        public static bool HasBluetooth => OperatingSystem.IsWindowsVersionAtLeast(10);
    }
}
