namespace Welnodex.V16.Core.Interfaces.Common
{
  using System;

  /// <summary>
  /// One firmware version offered by the firmware server
  /// </summary>
  public class FirmwareVersion
  {
    /// <summary>
    /// Firmware number, e.g. "12" for a timer or "1.4.2" for a LAN gateway
    /// </summary>
    public string Number { get; set; }

    /// <summary>
    /// Release number of the firmware
    /// </summary>
    public int Release { get; set; }

    /// <summary>
    /// Version of the LAN module firmware (LAN gateways only)
    /// </summary>
    public string LanNumber { get; set; }

    /// <summary>
    /// Download URL of the firmware file
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// True, if this version is newer than the given dotted version string, e.g. "1.10" is
    /// newer than "1.9". Missing parts count as 0.
    /// </summary>
    public bool IsGreaterThen(string version)
    {
      return CompareVersions(Number, version) > 0;
    }

    /// <summary>
    /// Compares two dotted version strings part by part as numbers.
    /// </summary>
    internal static int CompareVersions(string first, string second)
    {
      var a = (first ?? string.Empty).Split('.');
      var b = (second ?? string.Empty).Split('.');

      for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
      {
        int.TryParse(i < a.Length ? a[i] : "0", out var x);
        int.TryParse(i < b.Length ? b[i] : "0", out var y);
        if (x != y)
        {
          return x.CompareTo(y);
        }
      }

      return 0;
    }
  }
}
