namespace Welnodex.V16.Core.Interfaces.Common
{
  using Newtonsoft.Json.Linq;

  /// <summary>
  /// Represents a geographic position in degrees
  /// </summary>
  public class GeoPoint
  {
    /// <summary>
    /// Longitude in degrees
    /// </summary>
    public double Longitude { get; set; }

    /// <summary>
    /// Latitude in degrees
    /// </summary>
    public double Latitude { get; set; }

    /// <summary>
    /// Creates a geo point; longitude comes first, as in the Bluetooth package
    /// </summary>
    /// <param name="longitude"></param>
    /// <param name="latitude"></param>
    public GeoPoint(double longitude, double latitude)
    {
      Longitude = longitude;
      Latitude = latitude;
    }

    /// <summary>
    /// A copy with the same position
    /// </summary>
    public GeoPoint Clone()
    {
      return new GeoPoint(Longitude, Latitude);
    }

    /// <summary>
    /// Gets the point as JSON array [longitude, latitude] for the LAN gateway
    /// </summary>
    public JArray ToJSON()
    {
      return new JArray(Longitude, Latitude);
    }

    /// <summary>
    /// Reads a point from a JSON array [longitude, latitude]; null gives 0/0
    /// </summary>
    public static GeoPoint FromJSON(JArray array)
    {
      if (array == null || array.Count < 2)
      {
        return new GeoPoint(0, 0);
      }

      return new GeoPoint((double)array[0], (double)array[1]);
    }
  }
}
