// Stand-in for MapControl.Location (XAML Map Control, MapControl.WPF): a geographic position.
using System;

namespace MapControl
{
    /// <summary>
    /// Latitude and longitude in degrees.
    /// </summary>
    public class Location
    {
        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }

        public double Longitude { get; }

        /// <summary>
        /// The longitude brought into [-180, 180).
        /// </summary>
        public static double NormalizeLongitude(double longitude)
        {
            if (longitude < -180d || longitude >= 180d)
                longitude = ((longitude + 180d) % 360d + 360d) % 360d - 180d;
            return longitude;
        }
    }
}
