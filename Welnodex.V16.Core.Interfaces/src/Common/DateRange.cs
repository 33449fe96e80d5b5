namespace Welnodex.V16.Core.Interfaces.Common
{
  using System;

  /// <summary>
  /// Represents a date range of a year (holiday) program. A wildcard year or month matches every
  /// year or month.
  /// </summary>
  public class DateRange
  {
    /// <summary>
    /// Name of the range, e.g. a holiday
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// First day of the range
    /// </summary>
    public DateTime StartDate { get; set; }

    /// <summary>
    /// Last day of the range
    /// </summary>
    public DateTime EndDate { get; set; }

    /// <summary>
    /// True, if the year of the start date matches every year
    /// </summary>
    public bool StartYearIsWildcard { get; set; }

    /// <summary>
    /// True, if the month of the start date matches every month
    /// </summary>
    public bool StartMonthIsWildcard { get; set; }

    /// <summary>
    /// True, if the year of the end date matches every year
    /// </summary>
    public bool EndYearIsWildcard { get; set; }

    /// <summary>
    /// True, if the month of the end date matches every month
    /// </summary>
    public bool EndMonthIsWildcard { get; set; }

    /// <summary>
    /// True, if the range recurs: a year or month of its start or end is a wildcard
    /// </summary>
    public bool HasWildcard => StartYearIsWildcard || StartMonthIsWildcard || EndYearIsWildcard || EndMonthIsWildcard;

    /// <summary>
    /// A copy with the same values
    /// </summary>
    public DateRange Copy()
    {
      return new DateRange
      {
        Name = Name,
        StartDate = StartDate,
        EndDate = EndDate,
        StartYearIsWildcard = StartYearIsWildcard,
        StartMonthIsWildcard = StartMonthIsWildcard,
        EndYearIsWildcard = EndYearIsWildcard,
        EndMonthIsWildcard = EndMonthIsWildcard
      };
    }
  }
}
