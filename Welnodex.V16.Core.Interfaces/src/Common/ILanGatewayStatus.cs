namespace Welnodex.V16.Core.Interfaces.Common
{
  using Welnodex.V16.Core.Interfaces.Devices;
  using System.Collections.Generic;

  /// <summary>
  /// Represents LAN gateway status
  /// </summary>
  public interface ILanGatewayStatus
  {
    /// <summary>
    /// Name
    /// </summary>
    string Name { get; set; }

    /// <summary>
    /// Mac Address
    /// </summary>
    string MacAddress { get; set; }

    /// <summary>
    /// Number of rotations
    /// </summary>
    int RotationCount { get; set; }

    /// <summary>
    /// True, if pin protection is enabled
    /// </summary>
    bool IsPinProtected { get; set; }

    /// <summary>
    /// List of systems
    /// </summary>
    List<ITimer> Systems { get; set; }

    /// <summary>
    /// IP address
    /// </summary>
    string IpAddress { get; set; }

    /// <summary>
    /// URL (IP address with port)
    /// </summary>
    string Url { get; set; }

    /// <summary>
    /// Port of LAN interface
    /// </summary>
    string Port { get; set; }
  }
}
