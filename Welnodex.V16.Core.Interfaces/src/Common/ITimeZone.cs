namespace Welnodex.V16.Core.Interfaces.Common
{
  using System.Collections.Generic;

  /// <summary>
  /// Represents a time zone
  /// </summary>
  public interface ITimeZone
  {
    /// <summary>
    /// Name of time zone
    /// </summary>
    string Name { get; }

    /// <summary>
    /// UTC offset in hours (up to 2 bytes possible)
    /// </summary>
    int UTCOffset { get; }

    /// <summary>
    /// UTC offset in quarter hours (up to 2 bytes possible)
    /// </summary>
    int UTCOffsetInQuarterHours { get; }

    /// <summary>
    /// Gets an instance of time zone by UTC offset
    /// </summary>
    /// <param name="timezoneoffsetquarterhours"></param>
    /// <returns></returns>
    ITimeZone GetTimeZoneByUTCOffsetQuarterHours(int timezoneoffsetquarterhours);

    /// <summary>
    /// Gets time zone as a string including UTC
    /// </summary>
    /// <returns></returns>
    string ZoneOffsetTimeToString();

    /// <summary>
    /// Gets a list of all TimeZones
    /// </summary>
    /// <returns></returns>
    List<ITimeZone> GetTimeZoneList();

    /// <summary>
    /// Looks up a time zone by its offset in hours, as opposed to the quarter-hour lookup above.
    /// </summary>
    ITimeZone TimeZoneByOffset(int utcoffset);

    /// <summary>
    /// Returns a separate instance so settings clones do not share a time zone object.
    /// </summary>
    ITimeZone Clone();
  }
}
