namespace Welnodex.V16.Core.Interfaces.Enums
{
  /// <summary>
  /// Represents the sunrise / sunset corrections possible
  /// </summary>
  public enum AstroCorrection
  {
    /// <summary>
    /// None means no astro correction is set; the other values follow sunrise and sunset in pairs.
    /// </summary>
    None = -1,
    BeforeSunrise = 0,
    AfterSunrise = 1,
    BeforeSunset = 2,
    AfterSunset = 3,
  }
}
