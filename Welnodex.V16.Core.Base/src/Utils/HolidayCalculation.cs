using System;
using Welnodex.V16.Core.Interfaces.Common;

namespace Welnodex.V16.Core.Base.Utils
{
    /// <summary>
    /// One holiday of one year. Fixed holidays are set field by field from a line of
    /// Holidays_fixed.csv (Day;Month;Country;Name); floating ones are worked out from a line of
    /// Holidays_floating.csv (EasterOffset;Month;DayOfWeek;Occurrence;Country;Name): either days
    /// after Easter Sunday, or the n-th weekday (0 = Sunday) of a month, n = -1 for the last;
    /// those are floating (FixedFlag 2) from the start, so HolidaysForCountry finds them in its
    /// list.
    /// </summary>
    public class HolidayCalculation : IHolidayCalculation
    {
        #region Constructor
        public HolidayCalculation()
        {
        }

        public HolidayCalculation(string csvLine, int year)
        {
            string[] values = csvLine.Split(';');
            DateTime date = string.IsNullOrEmpty(values[0])
                ? NthWeekdayOfMonth(year, Convert.ToInt32(values[1]), (DayOfWeek)Convert.ToInt32(values[2]), Convert.ToInt32(values[3]))
                : EasterSunday(year).AddDays(Convert.ToInt32(values[0]));

            Name = values[5];
            Day = date.Day;
            Month = date.Month;
            Year = year;
            FixedFlag = 2;
        }
        #endregion

        #region Properties
        public string Name { get; set; }

        public int Day { get; set; }

        public int Month { get; set; }

        public int Year { get; set; }

        /// <summary>
        /// 1 for a fixed holiday, 2 for a floating one.
        /// </summary>
        public int FixedFlag { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Gregorian Easter Sunday (anonymous Gregorian algorithm).
        /// </summary>
        public static DateTime EasterSunday(int year)
        {
            int a = year % 19;
            int b = year / 100;
            int c = year % 100;
            int d = b / 4;
            int e = b % 4;
            int f = (b + 8) / 25;
            int g = (b - f + 1) / 3;
            int h = (19 * a + b - d - g + 15) % 30;
            int i = c / 4;
            int k = c % 4;
            int l = (32 + 2 * e + 2 * i - h - k) % 7;
            int m = (a + 11 * h + 22 * l) / 451;
            int month = (h + l - 7 * m + 114) / 31;
            int day = (h + l - 7 * m + 114) % 31 + 1;
            return new DateTime(year, month, day);
        }

        private static DateTime NthWeekdayOfMonth(int year, int month, DayOfWeek dayOfWeek, int occurrence)
        {
            if (occurrence < 0)
            {
                var last = new DateTime(year, month, DateTime.DaysInMonth(year, month));
                return last.AddDays(-(((int)last.DayOfWeek - (int)dayOfWeek + 7) % 7));
            }

            var first = new DateTime(year, month, 1);
            return first.AddDays(((int)dayOfWeek - (int)first.DayOfWeek + 7) % 7 + 7 * (occurrence - 1));
        }
        #endregion
    }
}
