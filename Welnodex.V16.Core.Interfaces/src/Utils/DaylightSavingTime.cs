namespace Welnodex.V16.Core.Interfaces.Utils
{
    using Welnodex.V16.Core.Interfaces.Utils.Definitions;
    using Newtonsoft.Json.Linq;
    using System;

    /// <summary>
    /// Daylight saving time of a timer or LAN gateway. The fixed dates are used only by the
    /// calibrated modes (Kalib1, Kalib2); only their month and day count.
    /// </summary>
    public class DaylightSavingTime
    {
        /// <summary>
        /// Mode of the daylight saving time
        /// </summary>
        public DaylightSavingTimeMode Mode { get; set; } = DefaultValues.DayLightSavingTimeMode;

        /// <summary>
        /// Date on which summer time starts
        /// </summary>
        public DateTime FixedDateSummer { get; set; }

        /// <summary>
        /// Date on which winter time starts
        /// </summary>
        public DateTime FixedDateWinter { get; set; }

        /// <summary>
        /// Gets the daylight saving time as JSON array for the LAN gateway, laid out like the
        /// Bluetooth package: [mode, summer month, summer day, winter month, winter day]. The mode
        /// is sent as 0 = none, 1 = automatic Europe, 2 = automatic USA, 3 and 4 = fixed dates.
        /// </summary>
        public JArray ToJSON()
        {
            var withDates = Mode == DaylightSavingTimeMode.Kalib1 || Mode == DaylightSavingTimeMode.Kalib2;

            return new JArray(
                ModeToByte(Mode),
                withDates ? FixedDateSummer.Month : 0,
                withDates ? FixedDateSummer.Day : 0,
                withDates ? FixedDateWinter.Month : 0,
                withDates ? FixedDateWinter.Day : 0);
        }

        /// <summary>
        /// Reads the daylight saving time from a JSON array written by ToJSON; the fixed dates
        /// get the current year. Null gives the default mode.
        /// </summary>
        public static DaylightSavingTime FromJSON(JArray array)
        {
            var daylightSavingTime = new DaylightSavingTime();

            if (array == null || array.Count < 1)
            {
                return daylightSavingTime;
            }

            daylightSavingTime.Mode = ModeFromByte((int)array[0]);

            if ((daylightSavingTime.Mode == DaylightSavingTimeMode.Kalib1 || daylightSavingTime.Mode == DaylightSavingTimeMode.Kalib2) && array.Count >= 5)
            {
                daylightSavingTime.FixedDateSummer = new DateTime(DateTime.Now.Year, (int)array[1], (int)array[2]);
                daylightSavingTime.FixedDateWinter = new DateTime(DateTime.Now.Year, (int)array[3], (int)array[4]);
            }

            return daylightSavingTime;
        }

        private static int ModeToByte(DaylightSavingTimeMode mode)
        {
            switch (mode)
            {
                case DaylightSavingTimeMode.AutoEurope: return 1;
                case DaylightSavingTimeMode.AutoUSA: return 2;
                case DaylightSavingTimeMode.Kalib1: return 3;
                case DaylightSavingTimeMode.Kalib2: return 4;
                default: return 0;
            }
        }

        private static DaylightSavingTimeMode ModeFromByte(int value)
        {
            switch (value)
            {
                case 1: return DaylightSavingTimeMode.AutoEurope;
                case 2: return DaylightSavingTimeMode.AutoUSA;
                case 3: return DaylightSavingTimeMode.Kalib1;
                case 4: return DaylightSavingTimeMode.Kalib2;
                default: return DaylightSavingTimeMode.None;
            }
        }
    }
}
