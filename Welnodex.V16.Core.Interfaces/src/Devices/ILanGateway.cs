namespace Welnodex.V16.Core.Interfaces.Devices
{
  using Welnodex.V16.Core.Interfaces.Common;
  using System;

  /// <summary>
  /// Represents a LAN Gateway
  /// </summary>
  public interface ILanGateway : ITalentoDevice
  {
    /// <summary>
    /// Name of LAN gateway
    /// </summary>
    string Name { get; set; }

    /// <summary>
    /// Network configuration
    /// </summary>
    INetConfig NetConfig { get; set; }

    /// <summary>
    /// Id of LAN gateway
    /// </summary>
    Guid LanGatewayId { get; set; }

    /// <summary>
    /// True, if LAN gateway is online
    /// </summary>
    bool LanOnlineState { get; set; }

    /// <summary>
    /// True, if LAN gateway is connected to AWS
    /// </summary>
    bool AwsOnlineState { get; set; }

    /// <summary>
    /// Last synchronization
    /// </summary>
    DateTime LastSync { get; set; }
    /// <summary>
    /// Mostly read-only properties reported by the gateway, such as firmware versions and
    /// manufacturer.
    /// </summary>
    ILanGatewayProperties LanGatewayProperties { get; set; }
    /// <summary>
    /// Settings held by the gateway, including its connected timers.
    /// </summary>
    ILanGatewaySettings LanGatewaySettings { get; set; }
    string SerialNumber { get; set; }
    /// <summary>
    /// Pin used for requests to the gateway.
    /// </summary>
    string Pin { get; set; }
    /// <summary>
    /// Pin held only for the current session, kept apart from Pin.
    /// </summary>
    string TemporaryPin { get; set; }
    bool IsPinProtected { get; set; }
    /// <summary>
    /// True, if this gateway was built from a status response.
    /// </summary>
    bool IsFromStatus { get; set; }
    bool ConnectedToAws { get; set; }
    /// <summary>
    /// Serializes the gateway to an XML string; FromXml reads the same content back.
    /// </summary>
    string ToXml();
    void FromXml(string xmlContent);
    ILanGateway Clone();
    /// <summary>
    /// Builds the JSON form of the gateway; isShadow selects the variant used for the AWS shadow.
    /// </summary>
    Newtonsoft.Json.Linq.JObject ToJSON(bool isShadow);
    /// <summary>
    /// Takes over settings from another instance of the same gateway.
    /// </summary>
    void OverrideSettings(ILanGateway newLanGateway);

    /// <summary>
    /// Indicates that timer and LAN gateway are lastTransmitted and lastModified are equal.
    /// Therefore, it's not required to exchange a timer program with LAN gateway
    /// </summary>
    bool IsDeviceUpToDate { get; set; }

    /// <summary>
    /// Last modified as long (millis ctimer)
    /// </summary>
    long LastModified { get; set; }

    /// <summary>
    /// Last transmitted as long (millis ctimer)
    /// </summary>
    long LastTransmitted { get; set; }
    /// <summary>
    /// Copies fields from a status response (name, MAC, pin flag, systems, addresses) onto this
    /// gateway.
    /// </summary>
    void ApplyStatus(ILanGatewayStatus lanGatewayStatus);
    /// <summary>
    /// Copies status fields from another gateway instance onto this one.
    /// </summary>
    void ApplyStatus(ILanGateway lanGateway);
  }
}
