namespace Welnodex.V16.Core.Interfaces.Common
{
  using Newtonsoft.Json.Linq;
  using System.Xml.Linq;

  /// <summary>
  /// Represents network configuration
  /// </summary>
  public interface INetConfig
  {
    /// <summary>
    /// Mac address of LAN gateway
    /// </summary>
    string MacAddress { get; set; }

    /// <summary>
    /// IP address of LAN gateway
    /// </summary>
    string Address { get; set; }

    /// <summary>
    /// Old IP address of LAN gateway (this is important for comparisons)
    /// </summary> 
    string OldAddress { get; set; }

    /// <summary>
    /// Subnet
    /// </summary>
    string Subnet { get; set; }

    /// <summary>
    /// Gateway
    /// </summary>
    string Gateway { get; set; }

    /// <summary>
    /// Dns
    /// </summary>
    string Dns { get; set; }

    /// <summary>
    /// Unicast address
    /// </summary>
    string Unicast { get; set; }

    /// <summary>
    /// Multicast address
    /// </summary>
    string Multicast { get; set; }

    /// <summary>
    /// True, if DHCP is on
    /// </summary>
    bool Dhcp { get; set; }

    /// <summary>
    /// SNTP address
    /// </summary>
    string Sntp { get; set; }

    /// <summary>
    /// Web adress: LAN Gateway acts as web server (port 80)
    /// </summary>
    string Url { get; set; }

    /// <summary>
    /// Port address
    /// </summary>
    string Port { get; set; }

    /// <summary>
    /// Formats the address for custom display
    /// </summary>
    /// <returns></returns>
    string GetAddress();
    /// <summary>
    /// Returns an independent copy, so edits to the copy can be compared against or discarded
    /// without touching this configuration.
    /// </summary>
    INetConfig Clone();
    /// <summary>
    /// Serializes the configuration to XML for local storage; FromXml reads the same shape back.
    /// </summary>
    XElement ToXml();
    void FromXml(XElement config);
    /// <summary>
    /// Builds the JSON body of the network configuration for the LAN gateway.
    /// </summary>
    JObject ToJSON();
    /// <summary>
    /// Builds the JSON body holding only the SNTP part of the configuration.
    /// </summary>
    JObject ToSntpJSON();

    /// <summary>
    /// Overrides the settings
    /// </summary>
    /// <param name="netConfig"></param>
    void OverrideSettings(INetConfig netConfig);
  }
}
