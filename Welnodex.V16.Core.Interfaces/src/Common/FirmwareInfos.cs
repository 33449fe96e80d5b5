namespace Welnodex.V16.Core.Interfaces.Common
{
  using System.Collections.Generic;
  using System.Linq;

  /// <summary>
  /// Firmware versions the firmware server offers for one kind of device
  /// </summary>
  public class FirmwareInfos
  {
    /// <summary>
    /// All offered versions
    /// </summary>
    public List<FirmwareVersion> Versions { get; set; } = new List<FirmwareVersion>();

    /// <summary>
    /// Newest offered version (highest number, then highest release), null if none is offered
    /// </summary>
    public FirmwareVersion NewestVersion
    {
      get
      {
        return Versions?.OrderByDescending(x => x, Comparer<FirmwareVersion>.Create((a, b) =>
        {
          var result = FirmwareVersion.CompareVersions(a.Number, b.Number);
          return result != 0 ? result : a.Release.CompareTo(b.Release);
        })).FirstOrDefault();
      }
    }

    /// <summary>
    /// Number of the newest version on the server
    /// </summary>
    public string ServerFirmwareVersion
    {
      get { return NewestVersion?.Number; }
    }

    /// <summary>
    /// Release of the newest version on the server
    /// </summary>
    public int ServerReleaseVersion
    {
      get { return NewestVersion?.Release ?? 0; }
    }

    /// <summary>
    /// Gets the download URL of the given version number, or of the newest version if the
    /// number is null or not offered.
    /// </summary>
    public string GetDownloadUrl(string version = null)
    {
      var firmware = Versions?.FirstOrDefault(x => version != null && x.Number == version) ?? NewestVersion;
      return firmware?.Url;
    }
  }
}
