/*
 * Lists the daylight saving time modes, each with an explicit numeric value from 0 to 4.
 */
namespace Welnodex.V16.Core.Interfaces.Utils
{
    public enum DaylightSavingTimeMode
    {
        AutoEurope = 0,
        AutoUSA = 1,
        Kalib1 = 2,
        Kalib2 = 3,
        /// <summary>
        /// None is 4, not 0, so default(DaylightSavingTimeMode) is AutoEurope.
        /// </summary>
        None = 4,
    }
}
