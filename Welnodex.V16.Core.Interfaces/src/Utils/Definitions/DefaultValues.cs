namespace Welnodex.V16.Core.Interfaces.Utils.Definitions
{
    /// <summary>
    /// Default values of settings
    /// </summary>
    public static class DefaultValues
    {
        /// <summary>
        /// Daylight saving time mode of new timers and of files that name none
        /// </summary>
        public static readonly DaylightSavingTimeMode DayLightSavingTimeMode = DaylightSavingTimeMode.AutoEurope;
    }
}
