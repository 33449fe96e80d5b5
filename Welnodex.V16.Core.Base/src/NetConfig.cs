/*
 * Holds one device's network settings as strings and moves them between XML, JSON and other
 * INetConfig instances. ToXml and FromXml carry every field except OldAddress, with IPv4 and IPv6
 * values nested under their own child elements. ToJSON writes a smaller shape without MAC,
 * OldAddress, Url or Port. FromJSON builds a new instance from JSON and returns null after logging
 * when reading it throws. GetAddress picks which stored address callers should reach.
 */
using Welnodex.V16.Core.Base.Xml;
using Welnodex.V16.Core.Base.Helper;
using Newtonsoft.Json.Linq;
using System;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using System.Xml.Linq;

namespace Welnodex.V16.Core.Base
{
    public class NetConfig : INetConfig
    {
        /// <summary>
        /// String properties start as empty strings, but FromJSON assigns null to those whose JSON
        /// key is absent, because casting a missing token to string yields null.
        /// </summary>
        public string MacAddress { get; set; } = "";
        public string Address { get; set; } = "";
        public string OldAddress { get; set; } = "";
        public string Subnet { get; set; } = "";
        public string Gateway { get; set; } = "";
        public string Dns { get; set; } = "";
        public string Unicast { get; set; } = "";
        public string Multicast { get; set; } = "";
        public bool Dhcp { get; set; }
        public string Sntp { get; set; } = "";

        public string Url { get; set; } = "";
        public string Port { get; set; } = "";

        public string GetAddress()
        {
            if (!string.IsNullOrEmpty(Url))
            {
                return Url;
            }

            if (!string.IsNullOrEmpty(OldAddress))
            {
                return OldAddress;
            }

            return Address;
        }

        /// <summary>
        /// Strings are immutable, so the copy shares no mutable state with this instance.
        /// </summary>
        public INetConfig Clone()
        {
            return new NetConfig()
            {
                MacAddress = MacAddress,
                Address = Address,
                OldAddress = OldAddress,
                Subnet = Subnet,
                Dns = Dns,
                Gateway = Gateway,
                Unicast = Unicast,
                Multicast = Multicast,
                Dhcp = Dhcp,
                Sntp = Sntp,
                Url = Url,
                Port = Port
            };
        }

        /// <summary>
        /// Every string value passes through XmlHelper.RemoveInvalidXmlChars before it becomes
        /// element content; Dhcp is written by XElement as "true" or "false", which is what
        /// FromXml's bool.Parse reads back.
        /// </summary>
        public XElement ToXml()
        {
            XElement config = new XElement(XmlConsts.NETCONFIG_PROPERTY);
            config.Add(new XElement(XmlConsts.NETCONFIG_PROPERTY_MACADDRESS, XmlHelper.RemoveInvalidXmlChars(MacAddress)));

            XElement ipv4 = new XElement(XmlConsts.NETCONFIG_PROPERTY_IPV4);
            XElement ipv6 = new XElement(XmlConsts.NETCONFIG_PROPERTY_IPV6);

            ipv4.Add(new XElement(XmlConsts.NETCONFIG_PARAMETER_ADDRESS, XmlHelper.RemoveInvalidXmlChars(Address)));
            ipv4.Add(new XElement(XmlConsts.NETCONFIG_PARAMETER_SUBNET, XmlHelper.RemoveInvalidXmlChars(Subnet)));
            ipv4.Add(new XElement(XmlConsts.NETCONFIG_PARAMETER_GATEWAY, XmlHelper.RemoveInvalidXmlChars(Gateway)));
            ipv4.Add(new XElement(XmlConsts.NETCONFIG_PARAMETER_DNS, XmlHelper.RemoveInvalidXmlChars(Dns)));

            ipv6.Add(new XElement(XmlConsts.NETCONFIG_PARAMETER_UNICAST, XmlHelper.RemoveInvalidXmlChars(Unicast)));
            ipv6.Add(new XElement(XmlConsts.NETCONFIG_PARAMETER_MULTICAST, XmlHelper.RemoveInvalidXmlChars(Multicast)));

            config.Add(ipv4);
            config.Add(ipv6);
            config.Add(new XElement(XmlConsts.NETCONFIG_PARAMETER_DHCP, Dhcp));
            config.Add(new XElement(XmlConsts.NETCONFIG_PARAMETER_SNTP, XmlHelper.RemoveInvalidXmlChars(Sntp)));
            config.Add(new XElement(XmlConsts.NETCONFIG_PARAMETER_URL, XmlHelper.RemoveInvalidXmlChars(Url)));
            config.Add(new XElement(XmlConsts.NETCONFIG_PARAMETER_PORT, XmlHelper.RemoveInvalidXmlChars(Port)));
            return config;
        }


        public void FromXml(XElement config)
        {
            // A missing container yields null here, and the null-conditional chains below turn any
            // missing element, or a missing container, into an empty string.
            XElement ipv4Config = config.Element(XmlConsts.NETCONFIG_PROPERTY_IPV4);
            XElement ipv6Config = config.Element(XmlConsts.NETCONFIG_PROPERTY_IPV6);
            XElement macAddressConfig = config.Element(XmlConsts.NETCONFIG_PROPERTY_MACADDRESS);


            MacAddress = macAddressConfig != null ? macAddressConfig.Value : "";
            Address = ipv4Config?.Element(XmlConsts.NETCONFIG_PARAMETER_ADDRESS)?.Value ?? "";
            Subnet = ipv4Config?.Element(XmlConsts.NETCONFIG_PARAMETER_SUBNET)?.Value ?? "";
            Gateway = ipv4Config?.Element(XmlConsts.NETCONFIG_PARAMETER_GATEWAY)?.Value ?? "";
            Dns = ipv4Config?.Element(XmlConsts.NETCONFIG_PARAMETER_DNS)?.Value ?? "";

            Unicast = ipv6Config?.Element(XmlConsts.NETCONFIG_PARAMETER_UNICAST)?.Value ?? "";
            Multicast = ipv6Config?.Element(XmlConsts.NETCONFIG_PARAMETER_MULTICAST)?.Value ?? "";

            XElement dhcpConfig = config.Element(XmlConsts.NETCONFIG_PARAMETER_DHCP);
            // A missing DHCP element means false; a present one must read "true" or "false"
            // (case-insensitive), otherwise bool.Parse throws out of FromXml with the fields above
            // already overwritten.
            Dhcp = dhcpConfig != null && bool.Parse(dhcpConfig.Value);

            Sntp = config.Element(XmlConsts.NETCONFIG_PARAMETER_SNTP)?.Value ?? "";
            // Unlike OverrideSettings, FromXml also replaces Url and Port.
            Url = config.Element(XmlConsts.NETCONFIG_PARAMETER_URL)?.Value ?? "";
            Port = config.Element(XmlConsts.NETCONFIG_PARAMETER_PORT)?.Value ?? "";
        }

        public JObject ToJSON()
        {
            JObject jsonIp = new JObject { ["address"] = Address, ["subnet"] = Subnet, ["gateway"] = Gateway, ["dns"] = Dns };
            JObject jsonIpv6 = new JObject { ["unicast"] = Unicast, ["multicast"] = Multicast };

            // DHCP is written as 1 or 0 because FromJSON reads it back as an integer compared with
            // 1.
            return new JObject { ["ipv4"] = jsonIp, ["ipv6"] = jsonIpv6, ["dhcp"] = Dhcp ? 1 : 0, ["sntp"] = Sntp };
        }

        public JObject ToSntpJSON()
        {
            // The SNTP enable flag is always sent as 1 regardless of any other setting.
            return new JObject { ["sntp"] = Sntp, ["sntpEnable"] = 1 };
        }

        /// <summary>
        /// Copies the network values from another config but leaves Url and Port as they were.
        /// </summary>
        public void OverrideSettings(INetConfig netConfig)
        {
            Address = netConfig.Address;
            OldAddress = netConfig.OldAddress;
            MacAddress = netConfig.MacAddress;
            Subnet = netConfig.Subnet;
            Dns = netConfig.Dns;
            Gateway = netConfig.Gateway;
            Unicast = netConfig.Unicast;
            Multicast = netConfig.Multicast;

            Dhcp = netConfig.Dhcp;
            Sntp = netConfig.Sntp;
        }

        /// <summary>
        /// A missing "ipv4" object or "dhcp" key makes the initializer throw, which lands in the
        /// catch below; OldAddress, Url and Port are never read and stay empty.
        /// </summary>
        public static INetConfig FromJSON(JObject obj)
        {
            try
            {
                NetConfig netConfig = new NetConfig
                {
                    MacAddress = (string)obj["macaddr"],
                    Address = (string)obj["ipv4"]["address"],
                    Subnet = (string)obj["ipv4"]["subnet"],
                    Gateway = (string)obj["ipv4"]["gateway"],
                    Dns = (string)obj["ipv4"]["dns"],
                    Dhcp = (int)obj["dhcp"] == 1,
                    Sntp = (string)obj["sntp"]
                };
                // The IPv6 block is optional; without it Unicast and Multicast keep their empty
                // defaults.
                if (obj["ipv6"] != null)
                {
                    netConfig.Unicast = (string)obj["ipv6"]["unicast"];
                    netConfig.Multicast = (string)obj["ipv6"]["multicast"];
                }

                return netConfig;
            }
            catch (Exception e)
            {
                Logger.Write(Level.Warning, $"{nameof(NetConfig)}->{nameof(FromJSON)}: {e}");
                // Callers receive null rather than an exception, so they must check the result.
                return null;
            }
        }
    }
}
