using Welnodex.V16.Core.Base.Connection.HttpDownload;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using System;
using System.Runtime;
using System.Runtime.InteropServices;
using Xamarin.Forms;

using Device = Xamarin.Forms.Device;

namespace Welnodex.V16.Core.Base
{
    public class ApplicationContext : IApplicationContext
    {
        /// <summary>
        /// Created on the first read of Instance; the private constructor leaves Instance as the
        /// only way to get an object, and every later read returns the same one.
        /// </summary>
        private static ApplicationContext _appContextInstance;

        private ApplicationContext() { }

        public static ApplicationContext Instance
        {
            get
            {
                return _appContextInstance ?? (_appContextInstance = new ApplicationContext());
            }
        }

        public String CopyrightText { get; set; }
        /// <summary>
        /// Raised only by SaveApplicationSettings, after the settings have been written.
        /// </summary>
        public event EventHandler<EventArgs> SettingsChanged;

        public IFileSystem FileSystem { get; private set; }
        public IApplicationSettings Settings { get; set; }

        public FirmwareInfos FirmwareTimer { get; private set; }
        public FirmwareInfos FirmwareChannelExtensions { get; private set; }
        public FirmwareInfos FirmwareLanGateway { get; private set; }
        public FirmwareInfos FirmwareB10 { get; private set; }
        public OEMVersion OemVersion { get; private set; }

        public String ApplicationName { get; private set; }

        public void Initialize(OEMVersion version, IFileSystem fileSystem)
        {
            // Device names and texts use code page 1252 (WelnodexCharacterHelper, PackageCreator),
            // which .NET offers only once the code pages provider is registered.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

            // A null file system keeps any FileSystem set earlier instead of clearing it.
            if (fileSystem != null)
            {
                FileSystem = fileSystem;
                System.IO.Path.Combine("", "");
            }

            OemVersion = version;

            // Nothing is returned here; the downloaded values are assigned to the four Firmware
            // properties.
            LoadFirmwareInformation(version);
            Logger.Write(Level.Info, "ApplicationContext->Initialize: Loading firmware info complete");


            LoadApplicationSettings();
            Logger.Write(Level.Info, "ApplicationContext->Initialize: Settings initialized");

            SetOEMText(version);
            Logger.Write(Level.Info, $"{nameof(ApplicationContext)}->{nameof(Initialize)}: Oem version set to {version}");
        }

        public void SaveApplicationSettings()
        {
            // Writing first means SettingsChanged handlers read settings that are already
            // persisted.
            CSVHelper.SaveSettings(Settings);
            SettingsChanged?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Each download is awaited in turn, so a request starts only after the previous property
        /// has been assigned, in the order timer, channel extension, LAN gateway, B10.
        /// </summary>
        private async void LoadFirmwareInformation(OEMVersion version)
        {
            FirmwareTimer = await HttpDownload.DownloadTimerFirmwareVersionInfos(version);
            FirmwareChannelExtensions = await HttpDownload.DownloadExtensionFirmwareVersionInfos(version);
            FirmwareLanGateway = await HttpDownload.DownloadLanGatewayFirmwareVersionInfos(version);
            FirmwareB10 = await HttpDownload.DownloadB10FirmwareVersionInfos(version);
        }

        private void LoadApplicationSettings()
        {
            Settings = CSVHelper.GetSettings();
        }

        private void SetOEMText(OEMVersion version)
        {
            CopyrightText = GetCopyrightText(version);
            ApplicationName = GetApplicationText(version);
        }

        private string GetApplicationText(OEMVersion version)
        {
            // On Windows the default name is returned whatever the OEM version, so the Dalvera and
            // TALLARA names appear only on other platforms.
            if (IsPlatformWindows())
                return "talento smart";

            switch (version)
            {
                case OEMVersion.Dalvera:
                    return "G-Smart";
                case OEMVersion.TALLARA:
                    return "Soda Gun Jetter";
                default:
                    return "talento smart";
            }
        }

        public bool IsPlatformWindows()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        }

        public bool IsPlatformIos()
        {
            // Xamarin.Forms' platform name needs Forms.Init, which this program never runs, so the
            // runtime's own check is used.
            return !Instance.IsPlatformWindows() && OperatingSystem.IsIOS();
        }

        /// <summary>
        /// Uses the local clock year and shows a single year only when it equals the brand's start
        /// year. For example, the default brand reads "2015" in 2015 and "2015-" followed by the
        /// current year afterwards.
        /// </summary>
        private String GetCopyrightText(OEMVersion version)
        {
            int startYear;
            var currYear = DateTime.Now.Year;
            switch (version)
            {
                case OEMVersion.Dalvera:
                    startYear = 2018;
                    if (currYear == startYear)
                        return $"© Dalvera G-Smart {currYear}";
                    return $"© Dalvera G-Smart {startYear}-{currYear}";
                case OEMVersion.TALLARA:
                    startYear = 2018;
                    if (currYear == startYear)
                        return $"© Soda Gun Jetter {currYear}";
                    return $"© Soda Gun Jetter {startYear}-{currYear}";
                // Any OEM version other than Dalvera and TALLARA lands here, with start year 2015.
                default:
                    startYear = 2015;
                    if (currYear == startYear)
                        return $"© Grässlin talento smart {currYear}";
                    return $"© Grässlin talento smart {startYear}-{currYear}";

            }
        }
    }
}
