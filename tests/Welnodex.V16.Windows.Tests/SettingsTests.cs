/*
 * Tests the application settings page over the services that StartTests.Start builds. OpenSettings
 * resolves a SettingsViewModel and navigates it with a longitude and latitude, as the shell does,
 * and SaveCommand then writes Settings.csv. The first test checks the SettingsChanged event, the
 * switched UI culture and the file's columns, then starts a second time and reads the values back.
 * The second test checks that a timer created from a template after saving carries the saved
 * defaults. The UserFiles field records the user's files before Start runs, and Dispose writes
 * them back.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Prism.Ioc;
using Prism.Regions;
using Unity;
using Welnodex.V16.Core.Base;
using Welnodex.V16.Core.Base.Helper;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils;
using Welnodex.V16.Windows.Main.ViewModels;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Xunit;

namespace Welnodex.V16.Windows.Tests
{
    /// <summary>
    /// The application settings page over the services the core and file system modules
    /// start (StartTests): saving into Settings.csv and the defaults new timers take.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this snapshot of the user's files
        /// is taken before Start and the save.
        /// </summary>
        private readonly UserFiles _userFiles = new UserFiles();
        /// <summary>
        /// This field is not readonly because the first test calls Start again and replaces the
        /// container.
        /// </summary>
        private IUnityContainer _container;

        public SettingsTests()
        {
            Start();
        }

        /// <summary>
        /// The program's start over the data files in place.
        /// </summary>
        private void Start()
        {
            _container = StartTests.Start();
        }

        public void Dispose()
        {
            // The user's Settings.csv as it was; the next test's start reads it.
            _userFiles.Dispose();
        }

        /// <summary>
        /// The settings page as the shell shows it, with the location the map search returned.
        /// </summary>
        private SettingsViewModel OpenSettings(double longitude, double latitude)
        {
            var settings = _container.Resolve<SettingsViewModel>();
            // OpenSettings takes longitude first, but the parameters are keyed by name, so their
            // order does not matter: OpenSettings(8.5, 47.25) gives Longitude 8.5 and Latitude
            // 47.25, which are read back as GeoData (8.5, 47.25).
            var parameters = new NavigationParameters { { "Latitude", latitude }, { "Longitude", longitude } };
            settings.OnNavigatedTo(new NavigationContext(null, ViewNames.SettingsViewUri, parameters));
            return settings;
        }

        [Fact]
        public void SettingsChangedInTheViewModelAreSavedAndReadOnTheNextStart()
        {
            var context = _container.Resolve<IApplicationContext>();
            bool changed = false;
            // The handler is attached before SaveCommand runs, so it catches the SettingsChanged
            // event raised by the save.
            context.SettingsChanged += (s, e) => changed = true;
            var settings = OpenSettings(8.5, 47.25);
            settings.Settings.Language = new CultureInfo("de-DE");
            settings.TimeZoneOffset = 120;
            // TimeZoneOffset and DisplaylightTime are set on the view model, not on Settings. The
            // test expects them back as TimeZone.UTCOffset 120 and as 255 in the display light
            // values.
            settings.DisplaylightTime = true;
            settings.Settings.ChartColorOn = "#123456";
            settings.Settings.ShowNotification = false;
            settings.Settings.Username = "user@example.org";
            settings.Settings.Password = "Secret-1";
            settings.SaveCommand.Execute(null);

            Assert.True(changed);
            Assert.Equal("de-DE", ResourceManagerService.CurrentCulture.Name);
            string[] lines = File.ReadAllText(context.FileSystem.SettingsFilePath).Split("\n\r".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            // Zip pairs each column name with the value at the same position, so
            // "Language;TimeZone" over "de-DE;120" gives Language → de-DE and TimeZone → 120.
            // ToDictionary throws if a column name repeats.
            var file = lines[0].Split(';').Zip(lines[1].Split(';')).ToDictionary(x => x.First, x => x.Second);
            Assert.Equal(("de-DE", "120", "#123456", "user@example.org"), (file["Language"], file["TimeZone"], file["ChartColorOn"], file["Username"]));
            // the password is kept encrypted
            Assert.NotEqual("Secret-1", file["Password"]);

            // A second start builds a new container over the files just written, so the values
            // below are expected to come back from Settings.csv.
            Start();
            IApplicationSettings read = _container.Resolve<IApplicationContext>().Settings;
            Assert.Equal("de-DE", read.Language.Name);
            Assert.Equal((8.5, 47.25), (read.GeoData.Longitude, read.GeoData.Latitude));
            Assert.Equal(120, read.TimeZone.UTCOffset);
            Assert.Equal(255, read.DisplayLightSwitchOff);
            Assert.Equal("#123456", read.ChartColorOn);
            Assert.False(read.ShowNotification);
            // The password reads back as plain text, even though the file holds a different string
            // for it.
            Assert.Equal(("user@example.org", "Secret-1"), (read.Username, read.Password));
        }

        [Fact]
        public void ANewTimerFromATemplateTakesTheSavedDefaults()
        {
            // A negative longitude, and the test expects it unchanged as the saved timer's Gps
            // longitude.
            var settings = OpenSettings(-3.75, 40.5);
            settings.Settings.Language = new CultureInfo("fr-FR");
            settings.TimeZoneOffset = 180;
            settings.Settings.Time24hMode = false;
            settings.Settings.FirstDayOfWeek = 3;
            settings.Settings.DaylightSavingTime.Mode = DaylightSavingTimeMode.AutoUSA;
            settings.DisplaylightTime = true;
            settings.SaveCommand.Execute(null);

            var dataService = _container.Resolve<IDataService>();
            // First throws if no B25 template was loaded. CreateTimerTemplate returns the Guid
            // that names the new timer's file.
            Guid timerId = dataService.CreateTimerTemplate(dataService.TemplateTimer.First(x => x.TimerProperties.OemTimerType == OemTimerType.B25));
            try
            {
                // The timer is parsed from its file on disk, so the assertions check what was
                // saved and not an object in memory.
                ITimerSettings saved = new Timer().FromXml(ApplicationContext.Instance.FileSystem.LoadFile(DataHelper.GetTimerPathById(timerId))).TimerSettings;
                Assert.Equal("fr-FR", saved.Language.Name);
                Assert.Equal(180, saved.TimeZone.UTCOffset);
                Assert.False(saved.Time24hMode);
                Assert.Equal(3, saved.FirstDayOfWeek);
                Assert.Equal(DaylightSavingTimeMode.AutoUSA, saved.DaylightSavingTime.Mode);
                Assert.Equal(255, saved.DisplayLight);
                Assert.Equal((-3.75, 40.5), (saved.Gps.Longitude, saved.Gps.Latitude));
            }
            finally
            {
                // The timer is deleted in finally, so a failed assertion still removes its file.
                dataService.DeleteTimer(timerId);
            }
        }
    }
}
