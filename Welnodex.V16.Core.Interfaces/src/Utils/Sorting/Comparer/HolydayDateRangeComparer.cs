namespace Welnodex.V16.Core.Interfaces.Utils.Sorting.Comparer
{
    using Welnodex.V16.Core.Interfaces.Common;
    using System.Collections.Generic;

    /// <summary>
    /// Sorts holidays and the date ranges of year (holiday) programs by date
    /// </summary>
    public class HolydayDateRangeComparer : IComparer<IHolidayCalculation>, IComparer<DateRange>
    {
        /// <summary>
        /// Compares two holidays by year, month, then day
        /// </summary>
        public int Compare(IHolidayCalculation x, IHolidayCalculation y)
        {
            var result = x.Year.CompareTo(y.Year);
            if (result == 0)
            {
                result = x.Month.CompareTo(y.Month);
            }
            if (result == 0)
            {
                result = x.Day.CompareTo(y.Day);
            }
            return result;
        }

        /// <summary>
        /// Compares two date ranges by start date, then end date
        /// </summary>
        public int Compare(DateRange x, DateRange y)
        {
            var result = x.StartDate.CompareTo(y.StartDate);
            return result != 0 ? result : x.EndDate.CompareTo(y.EndDate);
        }
    }
}
