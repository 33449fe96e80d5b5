namespace Welnodex.V16.Core.Interfaces.Common
{
  /// <summary>
  /// Represents a holiday of a country in one year
  /// </summary>
  public interface IHolidayCalculation
  {
    /// <summary>
    /// Name of the holiday
    /// </summary>
    string Name { get; set; }

    /// <summary>
    /// Day of month
    /// </summary>
    int Day { get; set; }

    /// <summary>
    /// Month
    /// </summary>
    int Month { get; set; }

    /// <summary>
    /// Year
    /// </summary>
    int Year { get; set; }

    /// <summary>
    /// 1 for a holiday on a fixed date, 2 for a movable holiday
    /// </summary>
    int FixedFlag { get; set; }
  }
}
