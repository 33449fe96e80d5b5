namespace Welnodex.V16.Core.Interfaces.Common
{
  using Welnodex.V16.Core.Interfaces.Enums;
  using System.Xml.Linq;

  /// <summary>
  /// Represents LAN Gateway properties with parameters which are mainly read-only
  /// </summary>
  public interface ILanGatewayProperties
  {
    /// <summary>
    /// True, if LAN gateway supports AWS Cloud
    /// </summary>
    bool AwsConnectionAllowed { get; set; }

    /// <summary>
    /// True, if LAN gateway supports Bluetooth
    /// </summary>
    bool Bluetooth { get; set; }

    /// <summary>
    /// LAN Module firmware version
    /// </summary>
    string LanModuleFirmwareVersion { get; set; }

    /// <summary>
    /// Bluetooth Module firmware  version
    /// </summary>
    string BleModuleFirmwareVersion { get; set; }

    /// <summary>
    /// Concatenated version of LAN / Wifi and BT module (used for display only)
    /// </summary>
    string FirmwareVersion { get; }

    /// <summary>
    /// Manufacturer of LAN Gateway
    /// </summary>
    string Manufacturer { get; set; }

    /// <summary>
    /// OEM version
    /// </summary>
    OEMVersion OEMVersion { get; set; }

    /// <summary>
    /// Converts properties to XML
    /// </summary>
    /// <returns></returns>
    XElement ToXml();

    /// <summary>
    /// Converts XML to properties
    /// </summary>
    /// <param name="properties"></param>
    void FromXml(XElement properties);

    /// <summary>
    /// Creates a clone of LAN properties
    /// </summary>
    /// <returns></returns>
    ILanGatewayProperties Clone();

    /// <summary>
    /// Checks if the properties equal other LAN gateway properties
    /// </summary>
    /// <param name="lanGatewayProperties"></param>
    bool IsEqual(ILanGatewayProperties lanGatewayProperties);
  }
}
