namespace Welnodex.V16.Core.Interfaces.Devices
{
  using Welnodex.V16.Core.Interfaces.Common;
  using Welnodex.V16.Core.Interfaces.Enums;
  using System;
  using System.Xml.Linq;

  /// <summary>
  /// Represents a timer device
  /// </summary>
  public interface ITimer : ITalentoDevice
  {
    /// <summary>
    /// Device id derived from the Bluetooth connection (on Android from the MAC address)
    /// </summary>
    Guid Id { get; set; }

    /// <summary>
    /// Name of timer
    /// </summary>
    string Name { get; set; }

    /// <summary>
    /// Timer id
    /// </summary>
    Guid TimerID { get; set; }

    /// <summary>
    /// Type id of timer
    /// </summary>
    int TypeID { get; }

    /// <summary>
    /// Last modified as long (millis)
    /// </summary>
    long LastModified { get; set; }

    /// <summary>
    /// Last transmitted from timer (millis)
    /// </summary>
    long LastTransmitted { get; set; }

    /// <summary>
    /// Online state
    /// </summary>
    bool OnlineState { get; set; }

    /// <summary>
    /// Timer program
    /// </summary>
    ITimerProgram TimerProgram { get; set; }

    /// <summary>
    /// Timer properties
    /// </summary>
    ITimerProperties TimerProperties { get; set; }

    /// <summary>
    /// Timer settings
    /// </summary>
    ITimerSettings TimerSettings { get; set; }

    /// <summary>
    /// Serial number of timer, Bluettooth's GATT 2A25 Serial Number
    /// </summary>
    string SerialNumber { get; set; }

    /// <summary>
    /// True, if this represents a timer template
    /// </summary>
    bool IsTimerTemplate { get; set; }

    /// <summary>
    /// True, if timer is represendet by LAN gateway
    /// </summary>
    bool IsLanTimer { get; set; }

    /// <summary>
    /// True, if this is a CE2
    /// </summary>
    bool IsCE2 { get; set; }

    /// <summary>
    /// Amount of connected systems (either CE2 or normal B10 system)
    /// </summary>
    int SystemCount { get; set; }

    /// <summary>
    /// Pin which is to be used in communciation with timer
    /// </summary>
    string Pin { get; set; }

    /// <summary>
    /// True, when using new pin handling
    /// </summary>
    bool UseNewPinHandling { get; set; }

    /// <summary>
    /// Rotation count of timer
    /// </summary>
    int RotationCount { get; set; }

    /// <summary>
    /// True if Pin Protection is enabled
    /// </summary>
    bool IsPinProtected { get; set; }

    /// <summary>
    /// True, if pin is stored
    /// </summary>
    bool IsPinStored { get; set; }

    /// <summary>
    /// indicates if this Timer is created from AddTimer or if it has been loaded from the Welnodex Server
    /// </summary>
    bool IsFromStatus { get; set; }
    /// <summary>
    /// True, while the timer runs its bootloader; serial number reading does not work in that
    /// state.
    /// </summary>
    bool IsBootloaderActive { get; }

    /// <summary>
    /// Indicates that timer and LAN gateway are lastTransmitted and lastModified are equal.
    /// Therefore, it's not required to exchange a timer program with LAN gateway
    /// </summary>
    bool IsDeviceUpToDate { get; set; }

    /// <summary>
    /// Bootloader version from Bootloader DIS service
    /// </summary>
    string BootloaderVersion { get; set; }

    /// <summary>
    /// Online / offline / template / lan status
    /// </summary>
    TimerStatus TimerStatus { get; }

    /// <summary>
    /// Converts a timer object to XML
    /// </summary>
    /// <returns></returns>
    XElement ToXml();

    /// <summary>
    /// Converts XML to a timer object
    /// </summary>
    /// <param name="xmlContent"></param>
    /// <returns></returns>
    ITimer FromXml(string xmlContent);

    /// <summary>
    /// Returns a full copy of the timer including program, properties and settings.
    /// </summary>
    ITimer Clone();

    /// <summary>
    /// Converts a timer to a template
    /// </summary>
    ITimer CloneTimerAsTemplate();

    /// <summary>
    /// Applies a timer template
    /// </summary>
    /// <param name="timer"></param>
    void ApplyTimerTemplate(ITimer timer);

    /// <summary>
    /// Overrides the settings by the settings of the timer
    /// </summary>
    /// <param name="newTimer"></param>
    void OverrideSettings(ITimer newTimer);
  }
}
