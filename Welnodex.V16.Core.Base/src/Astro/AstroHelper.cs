using System;
using Welnodex.V16.Core.Base.Draw.Helper;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Utils;

namespace Welnodex.V16.Core.Base.Astro
{
    /// <summary>
    /// Sunrise and sunset for a place, in minutes after local midnight, by the sunrise equation of
    /// the Almanac for Computers (official zenith 90°50').
    /// </summary>
    public class AstroHelper : IAstroHelper
    {
        #region Member fields
        private const double Zenith = 90.833;
        #endregion

        #region Constructor
        public AstroHelper(GeoPoint geoPoint, ITimeZone timeZone)
        {
            GeoPoint = geoPoint ?? new GeoPoint(0, 0);
            TimeZone = timeZone;
        }
        #endregion

        #region Properties
        public GeoPoint GeoPoint { get; set; }

        public ITimeZone TimeZone { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Sunrise in minutes after midnight, standard time of the time zone (no daylight saving).
        /// </summary>
        public int CalculateSunrise(DateTime date)
        {
            return Calculate(date, true);
        }

        /// <summary>
        /// Sunset in minutes after midnight, standard time of the time zone (no daylight saving).
        /// </summary>
        public int CalculateSunset(DateTime date)
        {
            return Calculate(date, false);
        }

        /// <summary>
        /// Sunrise in minutes after midnight, one hour later on days in daylight saving time.
        /// </summary>
        public int CalculateSunrise(DateTime date, DaylightSavingTime daylightSavingTime)
        {
            return Calculate(date, true) + (IsDaylightSavingTime(date, daylightSavingTime) ? 60 : 0);
        }

        /// <summary>
        /// Sunset in minutes after midnight, one hour later on days in daylight saving time.
        /// </summary>
        public int CalculateSunset(DateTime date, DaylightSavingTime daylightSavingTime)
        {
            return Calculate(date, false) + (IsDaylightSavingTime(date, daylightSavingTime) ? 60 : 0);
        }

        /// <summary>
        /// Daylight saving time by the rule the switching map uses, so astro times, chart marks
        /// and switching times agree.
        /// </summary>
        public static bool IsDaylightSavingTime(DateTime date, DaylightSavingTime daylightSavingTime)
        {
            return daylightSavingTime != null && SwitchingMapCreator.IsDaylightSavingDate(date.Date, daylightSavingTime);
        }

        private int Calculate(DateTime date, bool sunrise)
        {
            double lngHour = GeoPoint.Longitude / 15;
            double t = date.DayOfYear + ((sunrise ? 6 : 18) - lngHour) / 24;

            // Mean anomaly and true longitude of the sun.
            double m = 0.9856 * t - 3.289;
            double l = Normalize(m + 1.916 * Sin(m) + 0.020 * Sin(2 * m) + 282.634, 360);

            // Right ascension, in the same quadrant as the longitude, in hours.
            double ra = Normalize(Deg(Math.Atan(0.91764 * Math.Tan(Rad(l)))), 360);
            ra = (ra + Math.Floor(l / 90) * 90 - Math.Floor(ra / 90) * 90) / 15;

            double sinDec = 0.39782 * Sin(l);
            double cosDec = Math.Cos(Math.Asin(sinDec));

            // Beyond the polar circles the sun may not rise or set; the hour angle is then held at
            // noon or midnight.
            double cosH = (Math.Cos(Rad(Zenith)) - sinDec * Sin(GeoPoint.Latitude)) / (cosDec * Math.Cos(Rad(GeoPoint.Latitude)));
            cosH = Math.Max(-1, Math.Min(1, cosH));

            double h = Deg(Math.Acos(cosH));
            h = (sunrise ? 360 - h : h) / 15;

            double localMeanTime = h + ra - 0.06571 * t - 6.622;
            double utc = Normalize(localMeanTime - lngHour, 24);
            double minutes = utc * 60 + (TimeZone?.UTCOffset ?? 0);

            return (int)Math.Round(Normalize(minutes, 1440)) % 1440;
        }

        private static double Normalize(double value, double range)
        {
            value %= range;
            return value < 0 ? value + range : value;
        }

        private static double Sin(double degrees)
        {
            return Math.Sin(Rad(degrees));
        }

        private static double Rad(double degrees)
        {
            return degrees * Math.PI / 180;
        }

        private static double Deg(double radians)
        {
            return radians * 180 / Math.PI;
        }
        #endregion
    }
}
