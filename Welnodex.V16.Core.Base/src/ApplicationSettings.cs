/*
 * Holds the application's settings as plain get/set properties; LoadDefault gives every one of
 * them a default value and overwrites whatever was set before.
 */
using System;
using System.Globalization;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Utils;

namespace Welnodex.V16.Core.Base
{
    /// <summary>
    /// The application's settings, kept in Settings.csv by CSVHelper.
    /// </summary>
    public class ApplicationSettings : IApplicationSettings
    {
        #region Properties
        public CultureInfo Language { get; set; }

        public bool TimeSync { get; set; }

        public string TimeFormat { get; set; }

        public GeoPoint GeoData { get; set; }

        public ITimeZone TimeZone { get; set; }

        public bool Time24hMode { get; set; }

        public bool ShowNotification { get; set; }

        public bool IsAstroActive { get; set; }

        /// <summary>
        /// AstroHelper adds 60 minutes to sunrise and sunset on the dates this rule marks as
        /// daylight saving.
        /// </summary>
        public DaylightSavingTime DaylightSavingTime { get; set; }

        public int FirstDayOfWeek { get; set; }

        public int DisplayLightSwitchOff { get; set; }

        public string ChartColorOn { get; set; }

        public string ChartColorOff { get; set; }

        public string ChartColorRandom { get; set; }

        public string ChartColorBackground { get; set; }

        public string ChartColorAstro { get; set; }

        public bool IsAwsAllowed { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public bool FirstRun { get; set; }

        public bool NeverAskAgainClicked { get; set; }

        public bool PrivacyPolicyAccepted { get; set; }
        #endregion

        /// <summary>
        /// The values of the shipped Settings.csv; the time zone is the local standard offset, as
        /// GetSettings takes it for an empty field.
        /// </summary>
        public void LoadDefault()
        {
            Language = Languages.Instance.DefaultLanguage;
            TimeSync = true;
            // A custom .NET format in which HH is the two-digit 24-hour hour, so 7:05 pm shows as
            // 19:05; this matches Time24hMode being set to true below.
            TimeFormat = "HH:mm";
            GeoData = new GeoPoint(10, 51);
            // The offset is read at a fixed January date, not at the current time, so the default
            // does not depend on the day it is loaded. The offset is cast to whole minutes (UTC+1
            // gives 60) and then passed to TimeZoneByOffset.
            TimeZone = new TimeZone().TimeZoneByOffset((int)TimeZoneInfo.Local.GetUtcOffset(new DateTime(2000, 1, 1)).TotalMinutes);
            Time24hMode = true;
            ShowNotification = true;
            IsAstroActive = false;
            // Only Mode is set here; the object's other members keep their own defaults.
            DaylightSavingTime = new DaylightSavingTime { Mode = DaylightSavingTimeMode.AutoEurope };
            FirstDayOfWeek = 1;
            DisplayLightSwitchOff = 120;
            // The chart colours are "#RRGGBB" hex strings.
            ChartColorOn = "#00A000";
            ChartColorOff = "#D0D0D0";
            ChartColorRandom = "#F0A000";
            ChartColorBackground = "#FFFFFF";
            ChartColorAstro = "#FFD700";
            IsAwsAllowed = true;
            Username = "";
            Password = "";
            FirstRun = true;
            NeverAskAgainClicked = false;
            PrivacyPolicyAccepted = false;
        }
    }
}
