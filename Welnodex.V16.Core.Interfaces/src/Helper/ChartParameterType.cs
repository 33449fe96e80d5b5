/*
 * Chart parameter kinds, implicitly numbered from Channel as 0 to ZoomEnd as 6.
 */
namespace Welnodex.V16.Core.Interfaces.Helper
{
  public enum ChartParameterType
  {
    Channel,
    Year,
    Week,
    Day,
    DateRange,
    ZoomStart,
    ZoomEnd
  }
}
