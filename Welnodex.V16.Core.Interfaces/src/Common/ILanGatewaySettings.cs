namespace Welnodex.V16.Core.Interfaces.Common
{
  using Welnodex.V16.Core.Interfaces.Devices;
  using Welnodex.V16.Core.Interfaces.Helper;
  using Welnodex.V16.Core.Interfaces.Utils;
  using System.Globalization;
  using System.Xml.Linq;

  /// <summary>
  /// Represents LAN Gateway settings
  /// </summary>
  public interface ILanGatewaySettings
  {
    /// <summary>
    /// Observable collection of connected timers
    /// </summary>
    AsyncObservableCollection<ITimer> ConnectedTimers { get; set; }

    /// <summary>
    /// DST setting
    /// </summary>
    DaylightSavingTime DaylightSavingTime { get; set; }

    /// <summary>
    /// Time zone setting
    /// </summary>
    ITimeZone TimeZone { get; set; }

    /// <summary>
    /// First day of week (0 = Sunday, 1 = Monday...)
    /// </summary>
    int FirstDayOfWeek { get; set; }

    /// <summary>
    /// GPS location (latitude, longitude)
    /// </summary>
    GeoPoint Gps { get; set; }

    /// <summary>
    /// 24 hour display
    /// </summary>
    bool Time24hMode { get; set; }

    /// <summary>
    /// Time how long the lighting stays on
    /// </summary>
    int DisplayLight { get; set; }

    /// <summary>
    /// True, if AWS Cloud is enabled
    /// </summary>
    bool Aws { get; set; }

    /// <summary>
    /// Language - used for HTML interface
    /// </summary>
    CultureInfo Language { get; set; }

    /// <summary>
    /// Converts settings to XML
    /// </summary>
    /// <returns></returns>
    XElement ToXml();

    /// <summary>
    /// Converts XML to settings
    /// </summary>
    /// <param name="settings"></param>
    void FromXml(XElement settings);

    /// <summary>
    /// Creates a clone of LAN settings
    /// </summary>
    /// <returns></returns>
    ILanGatewaySettings Clone();

    /// <summary>
    /// True, if settings have changed
    /// </summary>
    bool HasChanged { get; set; }

    /// <summary>
    /// Updates all timers
    /// </summary>
    void UpdateTimers();

    /// <summary>
    /// Override settings from LanGateway
    /// Used for transmit.
    /// GeoPoints, TimeZones
    /// </summary>
    /// <param name="lanGatewaySettings"></param>
    void OverrideSettings(ILanGatewaySettings lanGatewaySettings);
  }
}
