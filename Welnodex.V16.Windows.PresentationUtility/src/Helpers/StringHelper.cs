using System;

namespace Welnodex.V16.Windows.PresentationUtility.Helpers
{
    /// <summary>
    /// Turns values into the texts shown or printed.
    /// </summary>
    public static class StringHelper
    {
        /// <summary>
        /// One end of a date range as "dd.MM.yyyy", with "**" for a month and "****" for a year that
        /// repeat every month or year, followed by the range's name if it has one.
        /// Example: 24.12.**** (Christmas Eve).
        /// </summary>
        public static string DateRangeToString(DateTime date, bool monthIsWildcard, bool yearIsWildcard, string name)
        {
            string month = monthIsWildcard ? "**" : date.Month.ToString("00");
            string year = yearIsWildcard ? "****" : date.Year.ToString("0000");
            string text = $"{date.Day:00}.{month}.{year}";

            return string.IsNullOrEmpty(name) ? text : $"{text} ({name})";
        }
    }
}
