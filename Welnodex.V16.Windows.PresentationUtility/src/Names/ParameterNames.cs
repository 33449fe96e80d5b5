namespace Welnodex.V16.Windows.PresentationUtility.Names
{
    /// <summary>
    /// Keys of navigation parameters passed between modules.
    /// </summary>
    public static class ParameterNames
    {
        /// <summary>
        /// The IFirmwareDevices handed to the firmware update view.
        /// </summary>
        public const string FirmwareDevices = "FirmwareDevices";
    }
}
