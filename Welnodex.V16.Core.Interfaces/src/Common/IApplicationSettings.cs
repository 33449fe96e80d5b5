namespace Welnodex.V16.Core.Interfaces.Common
{
  using Welnodex.V16.Core.Interfaces.Utils;
  using System.Globalization;

  /// <summary>
  /// Represents the settings of the application, stored in the settings file
  /// </summary>
  public interface IApplicationSettings
  {
    /// <summary>
    /// Language of the application
    /// </summary>
    CultureInfo Language { get; set; }

    /// <summary>
    /// True, if the time of a timer is synchronized on connect
    /// </summary>
    bool TimeSync { get; set; }

    /// <summary>
    /// Format of times, e.g. "HH:mm"
    /// </summary>
    string TimeFormat { get; set; }

    /// <summary>
    /// Default location of new timers
    /// </summary>
    GeoPoint GeoData { get; set; }

    /// <summary>
    /// Default time zone of new timers
    /// </summary>
    ITimeZone TimeZone { get; set; }

    /// <summary>
    /// True, if times are shown in 24 hour mode
    /// </summary>
    bool Time24hMode { get; set; }

    /// <summary>
    /// True, if notifications are shown
    /// </summary>
    bool ShowNotification { get; set; }

    /// <summary>
    /// True, if astro correction is active by default
    /// </summary>
    bool IsAstroActive { get; set; }

    /// <summary>
    /// Default daylight saving time of new timers
    /// </summary>
    DaylightSavingTime DaylightSavingTime { get; set; }

    /// <summary>
    /// First day of week
    /// </summary>
    int FirstDayOfWeek { get; set; }

    /// <summary>
    /// Time in seconds until the display light switches off
    /// </summary>
    int DisplayLightSwitchOff { get; set; }

    /// <summary>
    /// Chart color of switched on times, e.g. "#00A000"
    /// </summary>
    string ChartColorOn { get; set; }

    /// <summary>
    /// Chart color of switched off times
    /// </summary>
    string ChartColorOff { get; set; }

    /// <summary>
    /// Chart color of random times
    /// </summary>
    string ChartColorRandom { get; set; }

    /// <summary>
    /// Chart background color
    /// </summary>
    string ChartColorBackground { get; set; }

    /// <summary>
    /// Chart color of astro times
    /// </summary>
    string ChartColorAstro { get; set; }

    /// <summary>
    /// True, if the cloud (IoT) connection may be used
    /// </summary>
    bool IsAwsAllowed { get; set; }

    /// <summary>
    /// User name of the cloud account
    /// </summary>
    string Username { get; set; }

    /// <summary>
    /// Password of the cloud account
    /// </summary>
    string Password { get; set; }

    /// <summary>
    /// True, on the first start of the application
    /// </summary>
    bool FirstRun { get; set; }

    /// <summary>
    /// True, if the user chose not to be asked again
    /// </summary>
    bool NeverAskAgainClicked { get; set; }

    /// <summary>
    /// True, if the privacy policy was accepted
    /// </summary>
    bool PrivacyPolicyAccepted { get; set; }

    /// <summary>
    /// Loads the default settings
    /// </summary>
    void LoadDefault();
  }
}
