/*
 * Reads and writes the application's semicolon-separated files through
 * ApplicationContext.Instance.FileSystem. Timer templates and settings are parsed from a header
 * row plus data rows. Each header cell selects which property the cell in the same position sets,
 * and unknown headers are skipped. SaveSettings writes settings in a layout GetSettings reads
 * back: the password passes through EncryptionHelper in both directions, and daylight-saving dates
 * use the shared _pattern format. Group files are loaded as XML through Group.FromXml rather than
 * as CSV, and SaveAstro writes a year of daily sunrise and sunset times computed by AstroHelper.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Welnodex.V16.Core.Base.Astro;
using Welnodex.V16.Core.Base.Helper;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Utils;
using Welnodex.V16.Core.Interfaces.Utils.Logging;

namespace Welnodex.V16.Core.Base
{
  public static class CSVHelper
  {
    /// <summary>
    /// Shared by SaveSettings and ParseDateTime so daylight-saving dates round-trip; 24 December
    /// 2021 18:30 is written and read as "12.24.2021 18:30".
    /// </summary>
    private static readonly string _pattern = "MM.dd.yyyy HH:mm";
    private static readonly string _patternSek = "MM.dd.yyyy HH:mm:ss";

    /// <summary>
    /// Builds one template ITimer per non-empty data row. A missing file (null), a file with no
    /// lines, or one with only a header row all yield an empty list.
    /// </summary>
    public static System.Collections.Generic.List<ITimer> GetTemplateTimer()
    {
      var list = new System.Collections.Generic.List<ITimer>();
      var fileSystem = ApplicationContext.Instance.FileSystem;
      string timerFile = fileSystem.LoadFile(fileSystem.TemplateTimerPath);
      var charSeparators = new char[] {' '};

      if (timerFile == null)
        return list;

      // Only spaces are trimmed from the whole text. Splitting on both '\n' and '\r' with empty
      // entries removed accepts LF, CRLF and "\n\r", and drops blank lines.
      string[] baseCoreLines = timerFile.Trim(charSeparators).Split("\n\r".ToCharArray(),
                                                                    StringSplitOptions.RemoveEmptyEntries);
      if (baseCoreLines.Length == 0)
        return list;

      Logger.Write(Level.Dev, "CSVHelper->GetTemplateTimer: Read base templates from file: " + fileSystem.TemplateTimerPath);
      // The first row names the columns, and its cell order decides which value index each
      // property reads.
      string[] header = baseCoreLines[0].Trim(charSeparators).Split(';');

      for (int i = 1; i < baseCoreLines.Length; i++)
      {
        if (!baseCoreLines[i].Equals(""))
        {
          Logger.Write(Level.Dev, baseCoreLines[i]);
          // Every data row needs at least as many cells as the header, or values[j] throws.
          // bool.Parse and int.Parse also throw on malformed cells, which ends the whole load.
          string[] values = baseCoreLines[i].Split(';');

          ITimer timer = new Timer
          {
            IsTimerTemplate = true,
            BluetoothAddress = ""
          };

          // Columns absent from the header keep the values from DefaultTimerProperties.
          TimerProperties timerProps = DataHelper.DefaultTimerProperties();

          for (int j = 0; j < header.Length; j++)
          {
            // Header names are matched exactly and case-sensitively; unrecognised columns are
            // ignored.
            switch (header[j])
            {
              case "Advanced mode":
                timerProps.AdvancedMode = bool.Parse(values[j]);
                break;
              case "Astro":
                timerProps.Astro = bool.Parse(values[j]);
                break;
              case "Memory spaces":
                timerProps.MemorySpaces = int.Parse(values[j]);
                break;
              case "MaxTotalNumberOfPrograms":
                timerProps.MaxTotalNumberOfPrograms = int.Parse(values[j]);
                break;
              case "MaxNumberProgramsWithDate":
                timerProps.MaxNumberProgramsWithDate = int.Parse(values[j]);
                break;
              case "MaxChannelExtensions":
                timerProps.MaxChannelExtensions = int.Parse(values[j]);
                break;
              case "Bluetooth":
                timerProps.Bluetooth = bool.Parse(values[j]);
                break;
              case "Name":
                timer.Name = values[j];
                break;
              case "Type":
                timerProps.TimerTypeName = values[j];
                // The raw type string is kept alongside the type value DeviceInfo derives from it.
                timerProps.TimerType = DeviceInfo.GetDeviceTypeByString(values[j]);
                break;
              case "OemTimerType":
                timerProps.OemTimerType = DeviceInfo.GetOemTimerTypeByString(values[j]);
                break;
              case "Channels":
                timerProps.ChannelCount = int.Parse(values[j]);
                break;
              case "OemVersion":
                timerProps.OEMVersion = DeviceInfo.GetOemVersionByString(values[j]);
                break;
              case "ModelName":
                timerProps.ModelName = values[j];
                break;
              case "Manufacturer":
                timerProps.Manufacturer = values[j];
                break;
            }
          }

          timer.TimerProperties = timerProps;

          var channelsName = new System.Collections.Generic.List<string>();
          var timerChannels = new System.Collections.ObjectModel.ObservableCollection<IChannel>();

          // Creates channels numbered 0 to ChannelCount-1, so Channels=4 adds Channel(0) through
          // Channel(3), and a count of 0 adds none.
          for (int j = 0; j < timer.TimerProperties.ChannelCount; j++)
          {
            timerChannels.Add(new Channel(j) as IChannel);
            channelsName.Add(timerChannels.Last().DefaultName);
          }

          // Only a null TimerSettings is replaced, and UpdateChannels runs after the new channel
          // collection is assigned so it sees those channels.
          if (timer.TimerSettings == null)
            timer.TimerSettings = new TimerSettings();
          
          timer.TimerSettings.TimerChannels = timerChannels;

          timer.TimerSettings.UpdateChannels();
          
          list.Add(timer);
        }
      }

      return list;
    }

    /// <summary>
    /// Loads every group file except those ending in ".placeholder", in the order the file system
    /// lists them. Malformed XML makes FromXml throw and aborts the whole call.
    /// </summary>
    public static System.Collections.ObjectModel.ObservableCollection<IGroup> GetGroups()
    {
      System.Collections.Generic.List<string> allGroupFilePaths =
        ApplicationContext.Instance.FileSystem.GetPathsOfGroupFiles()
                          .Where(x => !x.EndsWith(".placeholder")).ToList();

      var allGroups = new System.Collections.ObjectModel.ObservableCollection<IGroup>();

      foreach (var path in allGroupFilePaths)
      {
        Logger.Write(Level.Dev, "CSVHelper->GetGroups: File - " + path);

        IGroup g = new Group();
        g.FromXml(ApplicationContext.Instance.FileSystem.LoadFile(path));

        Logger.Write(Level.Dev, "CSVHelper->GetGroups: Group - " + g.Name);
        allGroups.Add(g);
      }

      return allGroups;
    }

    /// <summary>
    /// LoadDefault runs only when the settings file is missing or has no lines. Otherwise
    /// properties without a column keep what ApplicationSettings sets on construction.
    /// </summary>
    public static IApplicationSettings GetSettings()
    {
      IApplicationSettings settings = new ApplicationSettings();

      // Geo data starts at (0, 0) and daylight-saving time at a new instance. Columns fill them
      // in, and both are assigned to settings only after all rows are read.
      var geoData = new GeoPoint(0, 0);
      var dst = new DaylightSavingTime();

      var fileSystem = ApplicationContext.Instance.FileSystem;

      if (fileSystem.FileExists(fileSystem.SettingsFilePath))
      {
        Logger.Write(Level.Dev, "CSVHelper->GetSettings: Loading settings from csv-file...");
        string settingsFile = fileSystem.LoadFile(fileSystem.SettingsFilePath);
        char[] charSeparators = {' '};
        // A settings file that exists but has no lines falls back to the default settings.
        string[] lines = settingsFile.Trim(charSeparators)
                                     .Split("\n\r".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0)
        {
          settings.LoadDefault();
          return settings;
        }

        string[] header = lines[0].Trim(charSeparators).Split(';');

        // Each data row is applied in turn, so with several rows the later ones override earlier
        // ones.
        for (int i = 1; i < lines.Length; i++)
        {
          if (!lines[i].Equals(""))
          {
            string[] values = lines[i].Split(';');

            for (int j = 0; j < header.Length; j++)
            {
              switch (header[j])
              {
                case "Language":
                  SetLanguage(values[j], settings);
                  break;
                case "TimeSync":
                  settings.TimeSync = bool.Parse(values[j]);
                  break;
                case "TimeFormat":
                  settings.TimeFormat = values[j];
                  break;
                case "GeoDataLongitude":
                  geoData.Longitude = double.Parse(values[j]);
                  break;
                case "GeoDataLatitude":
                  geoData.Latitude = double.Parse(values[j]);
                  break;
                case "TimeZone":
                  int offset;
                  if (!values[j].Equals("")){
                    // The stored number is the UTCOffset value SaveSettings wrote, passed to
                    // TimeZoneByOffset as is.
                    offset = int.Parse(values[j]);
                  }
                  else{
                    // An empty cell falls back to the local UTC offset in minutes on 1 January
                    // 2000; a zone at UTC+01:00 on that date gives 60.
                    offset = (int) System.TimeZoneInfo.Local.GetUtcOffset(DateTime.Parse("01-01-2000")).TotalMinutes;
                  }
                  settings.TimeZone = new TimeZone().TimeZoneByOffset(offset);
                  break;
                case "TimeMode24":
                  settings.Time24hMode = bool.Parse(values[j]);
                  break;
                case "ShowNotification":
                  settings.ShowNotification = bool.Parse(values[j]);
                  break;
                case "AstroCorrection":
                  settings.IsAstroActive = bool.Parse(values[j]);
                  break;
                case "DaylightSavingTimeMode":
                  string mode = values[j];
                  // Enum.IsDefined matches names case-sensitively, so a mismatching or numeric
                  // cell moves on to the next column and leaves dst.Mode unchanged.
                  if (!Enum.IsDefined(typeof(DaylightSavingTimeMode), mode))
                    continue;
                  dst.Mode = (DaylightSavingTimeMode) Enum.Parse(typeof(DaylightSavingTimeMode), mode, true);
                  break;
                case "DaylightSavingTimeFixedDateWinter":
                  // An unparsable date becomes DateTime.MinValue through ParseDateTime instead of
                  // throwing.
                  dst.FixedDateWinter = ParseDateTime(values[j]);
                  break;
                case "DaylightSavingTimeFixedDateSummer":
                  dst.FixedDateSummer = ParseDateTime(values[j]);
                  break;
                case "FirstDayOfWeek":
                  settings.FirstDayOfWeek = int.Parse(values[j]);
                  break;
                case "DisplayLightSwitchOff":
                  settings.DisplayLightSwitchOff = int.Parse(values[j]);
                  break;
                case "ChartColorOn":
                  settings.ChartColorOn = values[j];
                  break;
                case "ChartColorOff":
                  settings.ChartColorOff = values[j];
                  break;
                case "ChartColorRandom":
                  settings.ChartColorRandom = values[j];
                  break;
                case "ChartColorBackground":
                  settings.ChartColorBackground = values[j];
                  break;
                case "ChartColorAstro":
                  settings.ChartColorAstro = values[j];
                  break;
                case "IsAwsAllowed":
                  settings.IsAwsAllowed = bool.Parse(values[j]);
                  break;
                case "Username":
                  settings.Username = values[j];
                  break;
                case "Password":
                  // An empty cell stays empty; otherwise the cell holds the
                  // EncryptionHelper.Encrypt output from SaveSettings and is decrypted.
                  settings.Password = string.IsNullOrEmpty(values[j]) ? values[j] : EncryptionHelper.Decrypt(values[j]);
                  break;
                case "FirstRun":
                  settings.FirstRun = bool.Parse(values[j]);
                  break;
                case "NeverAskAgainClicked":
                  settings.NeverAskAgainClicked = bool.Parse(values[j]);
                  break;
                case "PrivacyPolicyAccepted":
                  settings.PrivacyPolicyAccepted = bool.Parse(values[j]);
                  break;
              }
            }
          }
        }

        settings.GeoData = geoData;
        settings.DaylightSavingTime = dst;

      }
      else
      {
        Logger.Write(Level.Dev, "CSVHelper->GetSettings: No settings csv-file found. Loading default settings...");
        settings.LoadDefault();
      }

      return settings;
    }

    /// <summary>
    /// Accepts only two lowercase letters, a hyphen and two uppercase letters, such as "de-DE".
    /// Values like "de", "DE-de" or an empty cell get the default language.
    /// </summary>
    private static void SetLanguage(string text, IApplicationSettings settings)
    {
      // A well-formed but unknown name can make the CultureInfo constructor throw; this is logged
      // and the default language is used too.
      try
      {
        if (Regex.Match(text, "^[a-z]{2}-[A-Z]{2}$").Success)
          settings.Language = new System.Globalization.CultureInfo(text);
        else
          settings.Language = Languages.Instance.DefaultLanguage;
      }
      catch (Exception)
      {
        Logger.Write(Level.Error, "CSV-Helper: Error to read language '" + text + "'");
        settings.Language = Languages.Instance.DefaultLanguage;
      }
    }

    /// <summary>
    /// Writes one header row and one value row, each ending with ';', so both split into 26 cells
    /// whose last is empty and matches no case in GetSettings. Header order must match value order,
    /// and values are not escaped, so a value must not contain ';'.
    /// </summary>
    public static void SaveSettings(IApplicationSettings settings)
    {
      var sb = new StringBuilder();

      sb.Append("Language;");
      sb.Append("TimeSync;");
      sb.Append("TimeFormat;");
      sb.Append("GeoDataLongitude;");
      sb.Append("GeoDataLatitude;");
      sb.Append("TimeZone;");
      sb.Append("TimeMode24;");
      sb.Append("ShowNotification;");
      sb.Append("AstroCorrection;");
      sb.Append("DaylightSavingTimeMode;");
      sb.Append("DaylightSavingTimeFixedDateWinter;");
      sb.Append("DaylightSavingTimeFixedDateSummer;");
      sb.Append("FirstDayOfWeek;");
      sb.Append("DisplayLightSwitchOff;");
      sb.Append("ChartColorOn;");
      sb.Append("ChartColorOff;");
      sb.Append("ChartColorRandom;");
      sb.Append("ChartColorBackground;");
      sb.Append("ChartColorAstro;");
      sb.Append("IsAwsAllowed;");
      sb.Append("Username;");
      sb.Append("Password;");
      sb.Append("FirstRun;");
      sb.Append("NeverAskAgainClicked;");
      sb.Append("PrivacyPolicyAccepted;");
      // GetSettings splits on both characters and drops empty entries, so this separator parses as
      // one line break.
      sb.Append("\n\r");

      if (settings.Language != null)
        sb.Append(settings.Language.Name + ";");
      else
        sb.Append(";");

      // bool values appear as "True"/"False" for bool.Parse; numbers use the current culture, like
      // the culture-dependent double.Parse in GetSettings.
      sb.Append(settings.TimeSync + ";");
      sb.Append(settings.TimeFormat + ";");
      sb.Append(settings.GeoData.Longitude + ";");
      sb.Append(settings.GeoData.Latitude + ";");
      sb.Append(settings.TimeZone.UTCOffset + ";");
      sb.Append(settings.Time24hMode + ";");
      sb.Append(settings.ShowNotification + ";");
      sb.Append(settings.IsAstroActive + ";");
      // The enum is written by name, which the Enum.IsDefined check in GetSettings expects.
      sb.Append(settings.DaylightSavingTime.Mode + ";");

      sb.Append(settings.DaylightSavingTime.FixedDateWinter.ToString(_pattern) + ";");
      sb.Append(settings.DaylightSavingTime.FixedDateSummer.ToString(_pattern) + ";");
      sb.Append(settings.FirstDayOfWeek + ";");
      sb.Append(settings.DisplayLightSwitchOff + ";");
      sb.Append(settings.ChartColorOn + ";");
      sb.Append(settings.ChartColorOff + ";");
      sb.Append(settings.ChartColorRandom + ";");
      sb.Append(settings.ChartColorBackground + ";");
      sb.Append(settings.ChartColorAstro + ";");
      sb.Append(settings.IsAwsAllowed + ";");
      sb.Append(settings.Username + ";");
      // Non-empty passwords are stored encrypted; null or empty ones are written as an empty cell.
      sb.Append((string.IsNullOrEmpty(settings.Password) ? settings.Password + ";" : EncryptionHelper.Encrypt(settings.Password) + ";"));
      sb.Append(settings.FirstRun + ";");
      sb.Append(settings.NeverAskAgainClicked + ";");
      sb.Append(settings.PrivacyPolicyAccepted + ";");
      var fileSystem = ApplicationContext.Instance.FileSystem;
      fileSystem.SaveFile(fileSystem.SettingsFilePath, sb.ToString());
    }

    /// <summary>
    /// Exact parse of _pattern under the current culture. "12.24.2021 18:30" gives 24 December 2021
    /// 18:30, while "24.12.2021 18:30" fails on month 24 and returns DateTime.MinValue.
    /// </summary>
    public static DateTime ParseDateTime(string dateTimeString)
    {
      if (!DateTime.TryParseExact(dateTimeString, _pattern,
                                 System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None,
                                 out DateTime dateWinter))
        return DateTime.MinValue;
      return dateWinter;
    }

    /// <summary>
    /// Builds a header from the first three columnNames (fewer entries throw), then one
    /// "date;sunrise;sunset" line per calendar day: 365 or 366 lines.
    /// </summary>
    private static string WriteAstroYear(GeoPoint geoLocation, ITimeZone timeZone,
                                         DaylightSavingTime daylightSavingTime, bool time24hMode, int year, string[] columnNames)
    {
      var sb = new StringBuilder();
      string columnOne = columnNames[0];
      string columnTwo = columnNames[1];
      string columnThree = columnNames[2];

      sb.AppendLine(columnOne + ";" + columnTwo + ";" + columnThree);

      var astro = new AstroHelper(geoLocation, timeZone);
      var startDate = new DateTime(year, 1, 1);
      var endDate = new DateTime(year, 12, 31);
      // Tick 0 is midnight, so adding the minutes from AstroHelper yields a time of day; 372
      // minutes formats as 06:12 under "HH:mm".
      var oneDay = new DateTime(0);

      string datePattern = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
      string timePattern = GetTimePattern(time24hMode);

      for (var day = startDate; day.Date <= endDate.Date; day = day.AddDays(1))
      {
        string sunriseString = oneDay.AddMinutes(astro.CalculateSunrise(day, daylightSavingTime))
                                     .ToString(timePattern);
        string sunsetString = oneDay.AddMinutes(astro.CalculateSunset(day, daylightSavingTime))
                                    .ToString(timePattern);
        string line = day.ToString(datePattern) + ";" + sunriseString + ";" + sunsetString;
        sb.AppendLine(line);
      }

      return sb.ToString();
    }

    /// <summary>
    /// Adapts the culture's short time pattern to the requested clock: for 12-hour mode "HH:mm"
    /// becomes "hh:mm tt", for 24-hour mode "h:mm tt" becomes "H:mm". A pattern already matching
    /// the mode is returned unchanged.
    /// </summary>
    private static string GetTimePattern(bool time24hMode)
    {
      string timePattern = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;

      if (!time24hMode && !timePattern.Contains("tt"))
      {
        // Without designators "tt" would print nothing, so "AM" and "PM" are set on the current
        // culture's format, affecting later formatting under that culture too.
        if (string.IsNullOrEmpty(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.AMDesignator))
          System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.AMDesignator = "AM";
        if (string.IsNullOrEmpty(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.PMDesignator))
          System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.PMDesignator = "PM";
        timePattern = timePattern.Replace("H", "h");
        timePattern += " tt";
      }
      else if (time24hMode && timePattern.Contains("tt"))
      {
        timePattern =
          timePattern.Replace("h", "H")
                 .Replace(" tt", "");
      }

      return timePattern;
    }

    /// <summary>
    /// Both overloads produce the same output from their settings' GPS position, time zone,
    /// daylight-saving settings and clock mode, and return what FileSystem.SaveFile reports.
    /// </summary>
    public static bool SaveAstro(string filePath, int year, string[] columnNames, ITimerSettings timerSettings)
    {
      string astroYearString = WriteAstroYear(timerSettings.Gps, timerSettings.TimeZone,
                                              timerSettings.DaylightSavingTime, timerSettings.Time24hMode, year,
                                              columnNames);
      return ApplicationContext.Instance.FileSystem.SaveFile(filePath, astroYearString);
    }

    public static bool SaveAstro(string filePath, int year, string[] columnNames, ILanGatewaySettings lanGatewaySettings)
    {
      string astroYearString = WriteAstroYear(lanGatewaySettings.Gps, lanGatewaySettings.TimeZone,
                                              lanGatewaySettings.DaylightSavingTime, lanGatewaySettings.Time24hMode, year,
                                              columnNames);
      return ApplicationContext.Instance.FileSystem.SaveFile(filePath, astroYearString);
    }
  }
}
