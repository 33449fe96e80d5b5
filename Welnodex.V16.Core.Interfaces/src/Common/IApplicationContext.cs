namespace Welnodex.V16.Core.Interfaces.Common
{
  using Welnodex.V16.Core.Interfaces.Enums;
  using System;

  /// <summary>
  /// Represents the context of the running application: file system, settings, OEM version and
  /// the firmware versions offered by the firmware server
  /// </summary>
  public interface IApplicationContext
  {
    /// <summary>
    /// Copyright text of the OEM version
    /// </summary>
    string CopyrightText { get; set; }

    /// <summary>
    /// Raised after the settings were saved
    /// </summary>
    event EventHandler<EventArgs> SettingsChanged;

    /// <summary>
    /// File system of the platform
    /// </summary>
    IFileSystem FileSystem { get; }

    /// <summary>
    /// Settings of the application
    /// </summary>
    IApplicationSettings Settings { get; set; }

    /// <summary>
    /// Firmware versions for timers
    /// </summary>
    FirmwareInfos FirmwareTimer { get; }

    /// <summary>
    /// Firmware versions for channel extensions
    /// </summary>
    FirmwareInfos FirmwareChannelExtensions { get; }

    /// <summary>
    /// Firmware versions for LAN gateways
    /// </summary>
    FirmwareInfos FirmwareLanGateway { get; }

    /// <summary>
    /// Firmware versions for B10 timers
    /// </summary>
    FirmwareInfos FirmwareB10 { get; }

    /// <summary>
    /// OEM version of the application
    /// </summary>
    OEMVersion OemVersion { get; }

    /// <summary>
    /// Name of the application
    /// </summary>
    string ApplicationName { get; }

    /// <summary>
    /// Initializes the context; must be called before the settings and file system are used
    /// </summary>
    void Initialize(OEMVersion version, IFileSystem fileSystem);

    /// <summary>
    /// Saves the settings and raises SettingsChanged
    /// </summary>
    void SaveApplicationSettings();

    /// <summary>
    /// True, if the application runs on Windows
    /// </summary>
    bool IsPlatformWindows();

    /// <summary>
    /// True, if the application runs on iOS
    /// </summary>
    bool IsPlatformIos();
  }
}
