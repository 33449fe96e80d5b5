using System;

namespace Welnodex.V16.Core.Base.Helper
{
    public static class TimestampHelper
    {
        /// <summary>
        /// Converts Unix seconds (UTC) to a local DateTime; 0 gives 1 January 1970 in local time.
        /// </summary>
        public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unixTimeStamp).ToLocalTime();
        }
    }
}
