namespace Welnodex.V16.Core.Interfaces.Common
{
  using System;

  /// <summary>
  /// Calculates sunrise and sunset at a location
  /// </summary>
  public interface IAstroHelper
  {
    /// <summary>
    /// Sunrise on the given date in minutes after midnight (local standard time)
    /// </summary>
    int CalculateSunrise(DateTime date);

    /// <summary>
    /// Sunset on the given date in minutes after midnight (local standard time)
    /// </summary>
    int CalculateSunset(DateTime date);
  }
}
