/*
 * Checks the core model's file formats and helpers through the static managers. TimerManager and
 * LanGatewayManager save and reload devices, and CSVHelper reads settings and template timers and
 * writes the astro export. QueueGenerator and ToJSON handle a one-shot hour counter reset,
 * HolidaysForCountry computes holidays, and HttpDownload fetches firmware lists and files. Each
 * test gets a fresh ApplicationContext over a new TempFileSystem. Its user folders live in a temp
 * directory, while its application files come from the Data folder beside the test binaries.
 * TempFileSystem implements IFileSystem with plain System.IO calls and creates each user folder
 * when its path is first read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DeviceStandIns;
using Welnodex.V16.Core.Base;
using Welnodex.V16.Core.Base.Connection.HttpDownload;
using Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE;
using Welnodex.V16.Core.Base.Connection.Timer.Helper;
using Welnodex.V16.Core.Base.Helper;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Utils;
using Xunit;
using static Welnodex.V16.Core.Tests.TestSupport;

namespace Welnodex.V16.Core.Tests
{
    /// <summary>
    /// The core model's files: timers as XML, settings, the astro year export, holidays and the
    /// timer type templates, through ApplicationContext over a file system in a temp folder that
    /// reads the shipped data files.
    /// </summary>
    [Collection(TempFileSystem.Collection)]
    public class ModelTests
    {
        public ModelTests()
        {
            // Runs before every test because xUnit creates a new instance for each one, so each
            // test starts with empty user folders.
            ApplicationContext.Instance.Initialize(OEMVersion.Welnodex, new TempFileSystem());
        }

        [Fact]
        public void TimerWithProgramsDateRangesAndCommandsIsSavedAndLoadedBackEqual()
        {
            // The template is cloned before it is edited, and the copy is marked as not being a
            // template.
            var timer = CSVHelper.GetTemplateTimer().First(x => x.TimerProperties.TimerType == TimerType.C25).Clone();
            timer.IsTimerTemplate = false;
            timer.Name = "Garden";
            timer.Pin = "4711";
            timer.TimerSettings.TimerChannels[1].Name = "Pump";
            var program = new SwitchingProgram { Name = "Holidays", Priority = 2, YearProgramType = true };
            // The name, both dates and EndYearIsWildcard = true are all read back below.
            program.DateRanges.SortedAdd(new DateRange { Name = "Summer", StartDate = new DateTime(2024, 7, 1), EndDate = new DateTime(2024, 8, 31), EndYearIsWildcard = true });
            var on = new TimeCommand { Type = CommandType.On, Time = new TimeSpan(6, 30, 0) };
            on.WeekDays.Add(DayOfWeek.Monday);
            on.Channels.SortedAdd(1);
            // A cycle at sunset with Offset -15, Duration of 5 minutes and Pause of 10 minutes, on
            // channel 0.
            var cycle = new TimeCommand { Type = CommandType.Cycle, TimeType = TimeType.Sunset, Offset = -15, Duration = TimeSpan.FromMinutes(5), Pause = TimeSpan.FromMinutes(10) };
            cycle.Channels.SortedAdd(0);
            program.TimeCommands.Add(on);
            program.TimeCommands.Add(cycle);
            timer.TimerProgram.SwitchingPrograms.Add(program);

            // After the save, the timer is looked up by id in the list TimerManager returns, and
            // every assertion runs on that loaded object.
            Assert.True(TimerManager.Instance.SaveTimer(timer));
            var loaded = TimerManager.Instance.GetTimerList().Single(x => x.TimerID == timer.TimerID);

            Assert.Equal(("Garden", "4711", "Pump", TimerType.C25), (loaded.Name, loaded.Pin, loaded.TimerSettings.Channels[1].Name, loaded.TimerProperties.TimerType));
            var loadedProgram = loaded.TimerProgram.SwitchingPrograms.Single();
            // UsedMemory is asserted as 4 for this program. In DataServiceTests an empty program
            // takes one space and each command one more.
            Assert.Equal(("Holidays", 2, true, 4), (loadedProgram.Name, loadedProgram.Priority, loadedProgram.YearProgramType, loadedProgram.UsedMemory));
            var range = loadedProgram.DateRanges.Single();
            Assert.Equal(("Summer", new DateTime(2024, 7, 1), new DateTime(2024, 8, 31), true), (range.Name, range.StartDate, range.EndDate, range.EndYearIsWildcard));
            var commands = loadedProgram.TimeCommands;
            // The weekday and channel of the On command must come back as its only entries.
            Assert.Equal((CommandType.On, new TimeSpan(6, 30, 0), DayOfWeek.Monday, 1), (commands[0].Type, commands[0].Time, commands[0].WeekDays.Single(), commands[0].Channels.Single()));
            Assert.Equal((CommandType.Cycle, TimeType.Sunset, -15, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(10), 0),
                (commands[1].Type, commands[1].TimeType, commands[1].Offset, commands[1].Duration, commands[1].Pause, commands[1].Channels.Single()));
        }

        [Fact]
        public void LanGatewayWithAConnectedTimerIsSavedAndLoadedBackEqual()
        {
            var timer = CSVHelper.GetTemplateTimer().First(x => x.TimerProperties.TimerType == TimerType.B25).Clone();
            timer.Name = "Stable";
            timer.SystemCount = 1;
            var gateway = new LanGateway { Name = "Gate\u0001way", Pin = "1234", BluetoothAddress = "00:1E:C0:11:22:33" };
            // TimeZoneByOffset(120) picks a zone by its offset, which is read back as UTCOffset =
            // 120.
            gateway.LanGatewaySettings.TimeZone = new Base.TimeZone().TimeZoneByOffset(120);
            gateway.LanGatewaySettings.Gps = new GeoPoint(8.5, 47.25);
            // The timer is added through ConnectedTimers and must come back with its name,
            // SystemCount and type.
            gateway.LanGatewaySettings.ConnectedTimers.Add(timer);

            Assert.True(LanGatewayManager.Instance.SaveLanGateway(gateway));
            var loaded = LanGatewayManager.Instance.GetLanGateways().Single();

            // The LanGatewayId, PIN and address survive the save and load.
            Assert.Equal((gateway.LanGatewayId, "Gateway", "1234", "00:1E:C0:11:22:33"), (loaded.LanGatewayId, loaded.Name, loaded.Pin, loaded.BluetoothAddress));
            Assert.Equal((120, 8.5, 47.25), (loaded.LanGatewaySettings.TimeZone.UTCOffset, loaded.LanGatewaySettings.Gps.Longitude, loaded.LanGatewaySettings.Gps.Latitude));
            var loadedTimer = loaded.LanGatewaySettings.ConnectedTimers.Single();
            Assert.Equal(("Stable", 1, TimerType.B25), (loadedTimer.Name, loadedTimer.SystemCount, loadedTimer.TimerProperties.TimerType));
        }

        [Fact]
        public void SettingsAreSavedWithAnEncryptedPasswordAndReadBack()
        {
            var settings = ApplicationContext.Instance.Settings;
            settings.Username = "user@example.org";
            settings.Password = "s3cret#pass";
            settings.TimeZone = new Base.TimeZone().TimeZoneByOffset(330);
            settings.DaylightSavingTime = new DaylightSavingTime { Mode = DaylightSavingTimeMode.None };
            // Saved through ApplicationContext to the temp settings file, which is then read as
            // raw text.
            ApplicationContext.Instance.SaveApplicationSettings();

            var file = File.ReadAllText(ApplicationContext.Instance.FileSystem.SettingsFilePath);
            // The plain password text must not appear anywhere in the file.
            Assert.DoesNotContain("s3cret", file);

            // The password comes back in its original form, and the language loads as en-US
            // although none was set.
            var loaded = CSVHelper.GetSettings();
            Assert.Equal(("user@example.org", "s3cret#pass", 330, DaylightSavingTimeMode.None, "en-US"),
                (loaded.Username, loaded.Password, loaded.TimeZone.UTCOffset, loaded.DaylightSavingTime.Mode, loaded.Language.Name));

            // A settings file left empty, as by an interrupted save, gives the default settings.
            File.WriteAllText(ApplicationContext.Instance.FileSystem.SettingsFilePath, "");
            var defaults = CSVHelper.GetSettings();
            // The defaults are an empty user name and AutoEurope daylight saving time.
            Assert.Equal(("", DaylightSavingTimeMode.AutoEurope), (defaults.Username, defaults.DaylightSavingTime.Mode));
        }

        [Fact]
        public void AstroYearExportHasEveryDayWithEarlierSunriseInJuneThanInDecember()
        {
            var culture = CultureInfo.CurrentCulture;
            // The invariant culture fixes the date and time formats written to the CSV and parsed
            // from it. The old culture is put back after the file is read.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var settings = new TimerSettings
            {
                Gps = new GeoPoint(13.40, 52.52),
                TimeZone = new Base.TimeZone().TimeZoneByOffset(60),
                DaylightSavingTime = new DaylightSavingTime { Mode = DaylightSavingTimeMode.AutoEurope }
            };
            var path = Path.Combine(ApplicationContext.Instance.FileSystem.LoggingFilePath, "astro.csv");

            // Exports 2024 with Date, Sunrise and Sunset columns, separated by the ';' the split
            // below expects.
            Assert.True(CSVHelper.SaveAstro(path, 2024, new[] { "Date", "Sunrise", "Sunset" }, settings));

            var lines = File.ReadAllLines(path);
            CultureInfo.CurrentCulture = culture;
            // One header line plus the 366 days of the leap year 2024.
            Assert.Equal(367, lines.Length);
            var june = lines[new DateTime(2024, 6, 21).DayOfYear].Split(';');
            var december = lines[new DateTime(2024, 12, 21).DayOfYear].Split(';');
            // Berlin: about 04:43 (summer time) and 08:15.
            Assert.InRange(TimeSpan.Parse(june[1]).TotalMinutes, 4 * 60 + 38, 4 * 60 + 48);
            Assert.InRange(TimeSpan.Parse(december[1]).TotalMinutes, 8 * 60 + 10, 8 * 60 + 20);
            // Sunset in June must come later than sunset in December.
            Assert.True(TimeSpan.Parse(june[2]) > TimeSpan.Parse(december[2]));
        }

        [Fact]
        public void AstroExportTakesSummerTimeThatRunsAcrossTheYearEnd()
        {
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // Madrid first, Europe's summer time in the same year.
            var madrid = new TimerSettings
            {
                Gps = new GeoPoint(-3.70, 40.42),
                TimeZone = new Base.TimeZone().TimeZoneByOffset(60),
                DaylightSavingTime = new DaylightSavingTime { Mode = DaylightSavingTimeMode.AutoEurope }
            };
            var path = Path.Combine(ApplicationContext.Instance.FileSystem.LoggingFilePath, "astro.csv");
            // This export goes to the same path as the Sydney export below, so the lines read
            // later are Sydney's only if the second save replaces the file.
            Assert.True(CSVHelper.SaveAstro(path, 2026, new[] { "Date", "Sunrise", "Sunset" }, madrid));
            // Then Sydney, summer time from 5 October to 6 April.
            var settings = new TimerSettings
            {
                Gps = new GeoPoint(151.21, -33.87),
                TimeZone = new Base.TimeZone().TimeZoneByOffset(600),
                DaylightSavingTime = new DaylightSavingTime { Mode = DaylightSavingTimeMode.Kalib2, FixedDateSummer = new DateTime(2026, 10, 5), FixedDateWinter = new DateTime(2026, 4, 6) }
            };

            // Offset 600 is UTC+10. Summer time from 5 October to 6 April spans the year end, so
            // mid-January falls inside summer time and late June outside it.
            Assert.True(CSVHelper.SaveAstro(path, 2026, new[] { "Date", "Sunrise", "Sunset" }, settings));

            var lines = File.ReadAllLines(path);
            var january = lines[15].Split(';');
            var june = lines[172].Split(';');
            CultureInfo.CurrentCulture = culture;
            // About 05:59 summer time (04:59 standard time) on 15 January, 07:00 standard time on 21 June.
            Assert.InRange(TimeSpan.Parse(january[1]).TotalMinutes, 5 * 60 + 54, 6 * 60 + 4);
            // The invariant culture writes the date as month/day/year, which confirms that this
            // line is 21 June.
            Assert.StartsWith("06/21/2026", june[0]);
            Assert.InRange(TimeSpan.Parse(june[1]).TotalMinutes, 6 * 60 + 55, 7 * 60 + 5);
        }

        [Fact]
        public void HourCounterResetGoesWithTheNextTransmissionOnly()
        {
            var timer = CSVHelper.GetTemplateTimer().First(x => x.TimerProperties.TimerType == TimerType.B25).Clone();
            timer.SystemCount = 1;
            DataHelper.ApplyAppSettingsToTimerSettings(timer.TimerSettings, ApplicationContext.Instance.Settings);
            var channel = timer.TimerSettings.Channels.First();
            var gateway = new LanGateway();
            // SystemCount 1 and the first channel show up in the gateway JSON as sys1 and ch1.
            gateway.LanGatewaySettings.ConnectedTimers.Add(timer);

            // Over Bluetooth: one command more while the reset is asked for.
            channel.ResetServiceHourCountActual = true;
            // The first queue includes the reset command. Building it also clears the request, so
            // the second queue is one command shorter.
            int withReset = QueueGenerator.GenerateQueueTimerSettings("C0:FF:EE:00:00:01", ConnectionProtocolManager.TimerProtocol, timer).Count;
            Assert.Equal(withReset - 1, QueueGenerator.GenerateQueueTimerSettings("C0:FF:EE:00:00:01", ConnectionProtocolManager.TimerProtocol, timer).Count);

            // Over the gateway: the counter as 0.
            channel.ResetServiceHourCountActual = true;
            // The first ToJSON sends svc_cnt as 0 and clears the request. The second omits the
            // key, so the JObject indexer returns null.
            Assert.Equal(0, (int)gateway.ToJSON(false)["systems"]["sys1"]["channels"]["ch1"]["svc_cnt"]);
            Assert.Null(gateway.ToJSON(false)["systems"]["sys1"]["channels"]["ch1"]["svc_cnt"]);
        }

        [Fact]
        public void HolidaysOfACountryHoldFixedAndEasterBasedDates()
        {
            var holidays = new HolidaysForCountry(2024, "DE", null);

            // GetHolidays(true) gives the fixed dates and GetHolidays(false) the movable ones,
            // which are keyed by name below.
            var fixedDates = holidays.GetHolidays(true).Select(x => (x.Month, x.Day)).ToList();
            var floating = holidays.GetHolidays(false).ToDictionary(x => x.Name, x => new DateTime(x.Year, x.Month, x.Day));

            Assert.Contains((10, 3), fixedDates);
            // Easter Sunday 2024 is 31 March. Good Friday falls two days before it, Easter Monday
            // one day after, and Whit Monday 50 days after, on 20 May.
            Assert.Equal(new DateTime(2024, 3, 29), floating["Good Friday"]);
            Assert.Equal(new DateTime(2024, 4, 1), floating["Easter Monday"]);
            Assert.Equal(new DateTime(2024, 5, 20), floating["Whit Monday"]);

            var countries = new HolidaysForCountry();
            Assert.Contains("US", countries.GetCountries());
            // The regions come from the holiday data in the Data folder, in this order.
            Assert.Equal(new List<string> { "BY", "BW" }, countries.GetRegions("DE"));
        }

        [Fact]
        public async Task FirmwareListAndFileAreDownloadedFromTheServerTheSettingNames()
        {
            var root = Directory.CreateTempSubdirectory("firmware").FullName;
            Directory.CreateDirectory(Path.Combine(root, "Welnodex"));
            // The XML lists versions 120 and 135 for part T100, and the zip for 135 holds three
            // bytes.
            File.WriteAllText(Path.Combine(root, "Welnodex", "Timer.xml"), "<softwarePartNumber number=\"T100\">" +
                "<version><SVNnumber>120</SVNnumber><official_release>2</official_release></version>" +
                "<version><SVNnumber>135</SVNnumber><official_release>1</official_release></version></softwarePartNumber>");
            File.WriteAllBytes(Path.Combine(root, "Welnodex", "T100_135.zip"), new byte[] { 1, 2, 3 });
            var port = FreePorts()[0];

            using (var server = new FirmwareServerStandIn(root, port))
            {
                // HttpDownload.ServerUrl is static, so it points at the local server only for
                // these calls and is cleared before the assertions run.
                HttpDownload.ServerUrl = server.Url;
                var infos = await HttpDownload.DownloadTimerFirmwareVersionInfos(OEMVersion.Welnodex);
                // GetDownloadUrl(null) must resolve to T100_135.zip, since the downloaded bytes
                // are compared with that file's contents.
                var file = await HttpDownload.DownloadFile(infos.GetDownloadUrl(null));
                // No B10 list exists under the root, so the returned info is expected to have no
                // versions.
                var missing = await HttpDownload.DownloadB10FirmwareVersionInfos(OEMVersion.Welnodex);
                HttpDownload.ServerUrl = string.Empty;

                // The server version must be 135, with both versions listed.
                Assert.Equal(("135", 2), (infos.ServerFirmwareVersion, infos.Versions.Count));
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(file));
                Assert.Empty(missing.Versions);
            }
        }
    }

    /// <summary>
    /// The program's file system over a temp folder for the user's files; the shared application
    /// files are the data files shipped beside the test (Data/). Tests that initialise the
    /// ApplicationContext singleton run in this collection, one after another.
    /// </summary>
    public class TempFileSystem : IFileSystem
    {
        /// <summary>
        /// The name shared by the Collection attributes of the test classes that use
        /// ApplicationContext.
        /// </summary>
        public const string Collection = "ApplicationContext";

        /// <summary>
        /// Each instance makes its own temp folder, so two instances never share user files.
        /// </summary>
        private readonly string _userFilesPath = Directory.CreateTempSubdirectory("welnodex").FullName;

        /// <summary>
        /// Each folder property creates its folder when read. Directory.CreateDirectory returns the
        /// existing folder if it is already there, so repeated reads give the same path.
        /// </summary>
        public string TimerFolderPath => Folder("Timer");
        public string LanGatewayFolderPath => Folder("LanGateways");
        public string GroupsFolderPath => Folder("Groups");
        /// <summary>
        /// This is only a file path; the file itself appears when settings are first saved.
        /// </summary>
        public string SettingsFilePath => Path.Combine(_userFilesPath, "Settings.csv");
        public string PrivacyPolicyPathDE => Path.Combine(ApplicationFilesPath, "PrivacyPolicy_de.html");
        public string PrivacyPolicyPathEN => Path.Combine(ApplicationFilesPath, "PrivacyPolicy_en.html");
        public string TemplateTimerPath => Path.Combine(ApplicationFilesPath, "TimerTypes.csv");
        public string AwsSettingsPath => Path.Combine(ApplicationFilesPath, "AwsSettings.json");
        /// <summary>
        /// The read-only data files beside the test binaries under Data. The privacy policy,
        /// template, AWS, holiday and time zone paths all point here.
        /// </summary>
        public string ApplicationFilesPath => Path.Combine(AppContext.BaseDirectory, "Data");
        public string HolidayFileDirectory => ApplicationFilesPath;
        /// <summary>
        /// Both firmware paths resolve to the same Firmware user folder.
        /// </summary>
        public string FirmwareFilePath => FirmwareFromWebFilePath;
        public string FirmwareFromWebFilePath => Folder("Firmware");
        public string TimeZonesFilePath => Path.Combine(ApplicationFilesPath, "TimeZones.csv");
        public string LoggingFilePath => Folder("Log");

        public event EventHandler<FileChangedEventArgs> FileChanged;

        /// <summary>
        /// Overwrites any existing file. I/O errors are thrown rather than returned as false.
        /// </summary>
        public bool SaveFile(string path, string content)
        {
            File.WriteAllText(path, content);
            return true;
        }

        /// <summary>
        /// A missing file gives null instead of an exception.
        /// </summary>
        public string LoadFile(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

        public bool DeleteFile(string path)
        {
            // File.Delete does nothing for a missing file in an existing folder, so this returns
            // true in that case too.
            File.Delete(path);
            return true;
        }

        public bool FileExists(string path) => File.Exists(path);

        /// <summary>
        /// The folder property creates the folder first, so an empty or new folder gives an empty
        /// list.
        /// </summary>
        public List<string> GetPathsOfTimerFiles() => Directory.GetFiles(TimerFolderPath).ToList();

        public List<string> GetPathsOfLanGatewayFiles() => Directory.GetFiles(LanGatewayFolderPath).ToList();

        public List<string> GetPathsOfGroupFiles() => Directory.GetFiles(GroupsFolderPath).ToList();

        public bool CopyAppFileToUserPath(string fileName)
        {
            // Overwrites any copy already in the user folder.
            File.Copy(Path.Combine(ApplicationFilesPath, fileName), Path.Combine(_userFilesPath, fileName), true);
            return true;
        }

        private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_userFilesPath, name)).FullName;
    }
}
