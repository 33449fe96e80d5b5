namespace Welnodex.V16.Core.Interfaces.Common
{
  using Welnodex.V16.Core.Interfaces.Enums;
  using System;
  using System.Collections.Generic;
  using System.Linq;

  /// <summary>
  /// Type and firmware of a device, read from its version string: characters 0-2 hold the
  /// firmware version, 3-5 the release version and the rest the short type name, e.g.
  /// "012003B25" is a B25 with firmware 12, release 3.
  /// </summary>
  public class DeviceInfo
  {
    /// <summary>
    /// OEM timer types sold under each OEM version
    /// </summary>
    private static readonly Dictionary<OEMVersion, OemTimerType[]> OemTimerTypes = new Dictionary<OEMVersion, OemTimerType[]>
    {
      { OEMVersion.Welnodex, new[] { OemTimerType.B10, OemTimerType.B15, OemTimerType.B25, OemTimerType.C15, OemTimerType.C25, OemTimerType.S25, OemTimerType.FMDC15, OemTimerType.tacticC15, OemTimerType.tacticC25, OemTimerType.tasuB25, OemTimerType.topicaC15 } },
      { OEMVersion.Dalvera, new[] { OemTimerType.W1, OemTimerType.W2 } },
      { OEMVersion.TALLARA, new[] { OemTimerType.A1, OemTimerType.A2 } },
    };

    /// <summary>
    /// Firmware version, 0 if unknown
    /// </summary>
    public int FirmwareVersion { get; set; }

    /// <summary>
    /// Release version, 0 if unknown
    /// </summary>
    public int ReleaseVersion { get; set; }

    /// <summary>
    /// Short type name as sent by the device, e.g. "B25"
    /// </summary>
    public string TimerShortName { get; set; }

    /// <summary>
    /// Timer type
    /// </summary>
    public TimerType TimerType { get; set; }

    /// <summary>
    /// OEM timer type
    /// </summary>
    public OemTimerType OemTimerType { get; set; }

    /// <summary>
    /// Reads the device info from a version string (see class summary)
    /// </summary>
    /// <param name="versionString"></param>
    public DeviceInfo(string versionString)
    {
      var text = (versionString ?? string.Empty).Trim();

      if (text.Length >= 3 && int.TryParse(text.Substring(0, 3), out var firmware))
      {
        FirmwareVersion = firmware;
      }

      if (text.Length >= 6 && int.TryParse(text.Substring(3, 3), out var release))
      {
        ReleaseVersion = release;
      }

      TimerShortName = text.Length > 6 ? text.Substring(6).Trim() : string.Empty;
      TimerType = GetDeviceTypeByString(TimerShortName);
      OemTimerType = GetOemTimerTypeByString(TimerShortName);
    }

    /// <summary>
    /// Gets the timer type by its name; an unknown name gives TimerType.Unknown
    /// </summary>
    public static TimerType GetDeviceTypeByString(string name)
    {
      return ParseOrDefault(name, TimerType.Unknown);
    }

    /// <summary>
    /// Gets the OEM timer type by its name; an unknown name gives OemTimerType.Unknown
    /// </summary>
    public static OemTimerType GetOemTimerTypeByString(string name)
    {
      return ParseOrDefault(name, OemTimerType.Unknown);
    }

    /// <summary>
    /// Gets the OEM version by its name; an unknown name gives OEMVersion.Unknown
    /// </summary>
    public static OEMVersion GetOemVersionByString(string name)
    {
      return ParseOrDefault(name, OEMVersion.Unknown);
    }

    /// <summary>
    /// Gets the OEM timer types of an OEM version; OEMVersion.Unknown gives every known type
    /// </summary>
    public static List<OemTimerType> GetOemTimerTypesListByOemVersion(OEMVersion version)
    {
      if (OemTimerTypes.TryGetValue(version, out var types))
      {
        return types.ToList();
      }

      return OemTimerTypes.Values.SelectMany(x => x).ToList();
    }

    /// <summary>
    /// Gets the device info as text
    /// </summary>
    public override string ToString()
    {
      return $"{TimerShortName} ({TimerType}/{OemTimerType}) Firmware {FirmwareVersion} Release {ReleaseVersion}";
    }

    private static T ParseOrDefault<T>(string name, T defaultValue) where T : struct, Enum
    {
      // Numbers are not accepted as names, so "7" does not become the member with value 7.
      if (string.IsNullOrWhiteSpace(name) || char.IsDigit(name.Trim()[0]))
      {
        return defaultValue;
      }

      return Enum.TryParse(name.Trim(), true, out T value) && Enum.IsDefined(typeof(T), value) ? value : defaultValue;
    }
  }
}
