namespace Welnodex.V16.Core.Interfaces.Utils.Sorting.Comparer
{
    using Welnodex.V16.Core.Interfaces.Common;
    using Welnodex.V16.Core.Interfaces.Devices;
    using System;
    using System.Collections.Generic;
    using Unity;
    using Unity.Resolution;

    /// <summary>
    /// Sorts time commands by their time of day. Sunrise and sunset commands count at today's
    /// sunrise or sunset at the timer's location, plus their offset.
    /// </summary>
    public class TimeComparer : IComparer<ITimeCommand>
    {
        private readonly IAstroHelper _astroHelper;

        /// <summary>
        /// Creates a comparer for the time commands of a timer
        /// </summary>
        /// <param name="container">Container resolving the astro helper</param>
        /// <param name="timer">Timer whose location and time zone give sunrise and sunset</param>
        public TimeComparer(IUnityContainer container, ITimer timer)
        {
            _astroHelper = container.Resolve<IAstroHelper>(
                new DependencyOverride<GeoPoint>(timer?.TimerSettings?.Gps ?? new GeoPoint(0, 0)),
                new DependencyOverride<ITimeZone>(timer?.TimerSettings?.TimeZone));
        }

        /// <summary>
        /// Compares two time commands by their time of day
        /// </summary>
        public int Compare(ITimeCommand x, ITimeCommand y)
        {
            return GetSeconds(x).CompareTo(GetSeconds(y));
        }

        private double GetSeconds(ITimeCommand timeCommand)
        {
            switch (timeCommand.TimeType)
            {
                case TimeType.Sunrise:
                    return (_astroHelper.CalculateSunrise(DateTime.Today) + timeCommand.Offset) * 60;
                case TimeType.Sunset:
                    return (_astroHelper.CalculateSunset(DateTime.Today) + timeCommand.Offset) * 60;
                default:
                    return timeCommand.Time.TotalSeconds;
            }
        }
    }
}
