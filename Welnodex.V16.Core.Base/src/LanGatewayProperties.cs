/*
 * Holds the firmware, connection and manufacturer data of one LAN gateway and converts it to and
 * from a properties XML element, with child element names taken from XmlConsts. ToXml writes the
 * six stored properties, and FromXml reads them back with a fallback for each missing child. Clone
 * and IsEqual copy and compare these same fields.
 */
namespace Welnodex.V16.Core.Base
{
    using Welnodex.V16.Core.Base.Helper;
    using Welnodex.V16.Core.Base.Xml;

    using System.Xml.Linq;
    using Interfaces.Common;
    using Interfaces.Enums;

    public class LanGatewayProperties : ILanGatewayProperties
    {
        // The firmware version of the LAN module
        public string LanModuleFirmwareVersion { get; set; }

        // The firmware version of the BLE module
        public string BleModuleFirmwareVersion { get; set; }

        /// <summary>
        /// Puts the BLE version first, then the LAN version, joined by a dot: "1.2" and "3" give
        /// "1.2.3". After FromXml with both elements missing the result is "0.0", and two null
        /// versions give ".".
        /// </summary>
        public string FirmwareVersion => BleModuleFirmwareVersion + "." + LanModuleFirmwareVersion;

        // A flag indicating whether the product is allowed to use a AwsConnection
        public bool AwsConnectionAllowed { get; set; }

        // A flag indicating if the Lan Gateway uses Bluetooth to connect to the Timers
        public bool Bluetooth { get; set; }

        public string Manufacturer { get; set; }

        public OEMVersion OEMVersion { get; set; }

        public XElement ToXml()
        {
            XElement properties = new XElement(XmlConsts.LANGATEWAY_PARAMETER_PROPERTIES);
            if (this != null)
            {
                // Bluetooth.ToString() writes "True" or "False", while XElement writes the bool
                // AwsConnectionAllowed below as "true" or "false". bool.Parse in FromXml accepts
                // either case.
                properties.Add(new XElement(XmlConsts.TIMER_PROPERTIES_PARAMETER_BLUETOOTH, Bluetooth.ToString()));
                properties.Add(new XElement(XmlConsts.LANGATEWAY_PROPERTIES_PARAMETER_BLEFIRMWARE, XmlHelper.RemoveInvalidXmlChars(BleModuleFirmwareVersion)));
                properties.Add(new XElement(XmlConsts.LANGATEWAY_PROPERTIES_PARAMETER_LANFIRMWARE, XmlHelper.RemoveInvalidXmlChars(LanModuleFirmwareVersion)));
                properties.Add(new XElement(XmlConsts.LANGATEWAY_PROPERTIES_PARAMETER_AWSALLOWED, AwsConnectionAllowed));
                properties.Add(new XElement(XmlConsts.TIMER_PROPERTIES_PARAMETER_MANUFACTURER, XmlHelper.RemoveInvalidXmlChars(Manufacturer)));
                // The enum is stored by its name and read back through
                // DeviceInfo.GetOemVersionByString.
                properties.Add(new XElement(XmlConsts.TIMER_PROPERTIES_PARAMETER_OEM_VERSION, OEMVersion.ToString()));
            }

            return properties;
        }


        public void FromXml(XElement properties)
        {
            // With a null element, every property keeps its current value.
            if (properties != null)
            {
                // A missing child falls back to false, "0" or a fixed manufacturer string. A child
                // that is present but whose text is not a valid boolean makes bool.Parse throw
                // FormatException.
                Bluetooth = properties.Element(XmlConsts.TIMER_PROPERTIES_PARAMETER_BLUETOOTH) != null ? bool.Parse(properties.Element(XmlConsts.TIMER_PROPERTIES_PARAMETER_BLUETOOTH).Value) : false;
                BleModuleFirmwareVersion = properties.Element(XmlConsts.LANGATEWAY_PROPERTIES_PARAMETER_BLEFIRMWARE) != null ? properties.Element(XmlConsts.LANGATEWAY_PROPERTIES_PARAMETER_BLEFIRMWARE).Value : "0";
                LanModuleFirmwareVersion = properties.Element(XmlConsts.LANGATEWAY_PROPERTIES_PARAMETER_LANFIRMWARE) != null ? properties.Element(XmlConsts.LANGATEWAY_PROPERTIES_PARAMETER_LANFIRMWARE).Value : "0";
                AwsConnectionAllowed = properties.Element(XmlConsts.LANGATEWAY_PROPERTIES_PARAMETER_AWSALLOWED) != null ? bool.Parse(properties.Element(XmlConsts.LANGATEWAY_PROPERTIES_PARAMETER_AWSALLOWED).Value) : false;
                Manufacturer = properties.Element(XmlConsts.TIMER_PROPERTIES_PARAMETER_MANUFACTURER) != null ? properties.Element(XmlConsts.TIMER_PROPERTIES_PARAMETER_MANUFACTURER).Value : "Grässlin GmbH";
                // A missing OEM version element still goes through the lookup, as an empty string.
                OEMVersion = properties.Element(XmlConsts.TIMER_PROPERTIES_PARAMETER_OEM_VERSION) != null ? DeviceInfo.GetOemVersionByString(properties.Element(XmlConsts.TIMER_PROPERTIES_PARAMETER_OEM_VERSION).Value) : DeviceInfo.GetOemVersionByString("");
            }
        }

        public ILanGatewayProperties Clone()
        {
            // Starts from the DataHelper defaults and overwrites all six properties. Because
            // strings are immutable, sharing them between original and copy is enough.
            var clone = DataHelper.DefaultLanGatewayProperties();
            clone.AwsConnectionAllowed = AwsConnectionAllowed;
            clone.Bluetooth = Bluetooth;
            clone.LanModuleFirmwareVersion = LanModuleFirmwareVersion;
            clone.BleModuleFirmwareVersion = BleModuleFirmwareVersion;
            clone.OEMVersion = OEMVersion;
            clone.Manufacturer = Manufacturer;
            return clone;
        }


        public bool IsEqual(ILanGatewayProperties lanGatewayProperties)
        {
            // Compares Bluetooth, both firmware versions, OEM version and manufacturer, using
            // ordinal string equality. The argument must not be null.
            if (this.Bluetooth == lanGatewayProperties.Bluetooth &&
                this.LanModuleFirmwareVersion == lanGatewayProperties.LanModuleFirmwareVersion &&
                this.BleModuleFirmwareVersion == lanGatewayProperties.BleModuleFirmwareVersion &&
                this.OEMVersion == lanGatewayProperties.OEMVersion &&
                this.Manufacturer == lanGatewayProperties.Manufacturer)
            {
                return true;
            }

            return false;
        }
    }
}
