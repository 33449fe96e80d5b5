namespace Welnodex.V16.Core.Interfaces.Common
{
  using Welnodex.V16.Core.Interfaces.Devices;
  using Welnodex.V16.Core.Interfaces.Utils;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Globalization;

  /// <summary>
  /// Timer settings
  /// </summary>
  public interface ITimerSettings
  {
    /// <summary>
    /// DST, true if daylight saving time is on
    /// </summary>
    DaylightSavingTime DaylightSavingTime { get; set; }

    /// <summary>
    /// Customer info (store)
    /// </summary>
    ICustomerInfo CustomerInfo { get; set; }

    /// <summary>
    /// Time zone
    /// </summary>
    ITimeZone TimeZone { get; set; }

    /// <summary>
    /// Language of timer
    /// </summary>
    CultureInfo Language { get; set; }

    /// <summary>
    /// First day of week which sets the start for next line (0 = Sunday, 1 = Monday...)
    /// </summary>
    int FirstDayOfWeek { get; set; }

    /// <summary>
    /// GPS location (latitude and longitude)
    /// </summary>
    GeoPoint Gps { get; set; }

    /// <summary>
    /// Channels
    /// </summary>
    ObservableCollection<IChannel> TimerChannels { get; set; }

    /// <summary>
    /// Channels (read-only)
    /// </summary>
    ObservableCollection<IChannel> Channels { get; }

    /// <summary>
    /// Extensions
    /// </summary>
    List<IExtension> Extensions { get; set; }

    /// <summary>
    /// 24 hour mode
    /// </summary>
    bool Time24hMode { get; set; }

    /// <summary>
    /// Advanced mode must be activated to access this setting
    /// </summary>
    bool IsAstroActive { get; set; }

    /// <summary>
    /// Time in seconds
    /// </summary>
    int DisplayLight { get; set; }

    /// <summary>
    /// True, if timer is to be synchronized with Lan Gateway
    /// </summary>
    bool TimeSync { get; set; }

    /// <summary>
    /// Creates a clone of the timer settings
    /// </summary>
    /// <returns></returns>
    ITimerSettings Clone();

    /// <summary>
    /// Synchronizes settings
    /// </summary>
    /// <param name="timerSettings"></param>
    void CopyFrom(ITimerSettings timerSettings);
    /// <summary>
    /// True, if settings differ from what was last synchronized with the device.
    /// </summary>
    bool HasChanged { get; set; }

    /// <summary>
    /// Update channels of time
    /// </summary>
    void UpdateChannels();

    /// <summary>
    /// Update settings from LAN gateway
    /// </summary>
    /// <param name="lanGatewaySettings"></param>
    void UpdateSettingsFromLanGateway(ILanGatewaySettings lanGatewaySettings);
  }
}
