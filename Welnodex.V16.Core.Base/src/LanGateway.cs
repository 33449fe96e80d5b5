/*
 * Models a LAN gateway device and moves its state between an in-memory object, an XML string for
 * storage and JSON objects exchanged with the device. ToXml and FromXml are a pair: lastSync is
 * written and read with the "O" round-trip pattern, and the pin goes through Encrypt on the way
 * out and Decrypt on the way in. ToJSON and FromJSON map the settings and connected timers to
 * short JSON keys, and FromJSON logs the error and returns null if any step throws.
 * OverrideSettings, the two ApplyStatus overloads and FromStatus bring newer data or discovery
 * status into the gateway, matching ConnectedTimers by SystemCount. The settings' timer collection
 * is shared state: the online-state setters and ToJSON also write into its timers.
 */
using System;
using System.Globalization;
using System.Linq;
using Welnodex.V16.Core.Base.Connection.Timer.Helper;
using Welnodex.V16.Core.Base.Helper;
using Welnodex.V16.Core.Base.Xml;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Helper;
using Welnodex.V16.Core.Interfaces.Utils;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DaylightSavingTime = Welnodex.V16.Core.Interfaces.Utils.DaylightSavingTime;

namespace Welnodex.V16.Core.Base
{
    public class LanGateway : ILanGateway, ITalentoDevice
    {
        private bool _awsOnlineState;
        private bool _lanOnlineState;
        /// <summary>
        /// Edit and send stamps; whenever either one really changes, UpdateUpToDate recomputes
        /// IsDeviceUpToDate from the pair.
        /// </summary>
        private long _lastModified;
        private long _lastTransmitted;

        /// <summary>
        /// Each new instance gets a fresh random LanGatewayId and empty NetConfig, settings and
        /// properties objects, so the MAC accessors and the nested initializers in FromStatus can
        /// write into them without null checks.
        /// </summary>
        public LanGateway()
        {
            LanGatewayId = Guid.NewGuid();

            NetConfig = new NetConfig();
            LanGatewaySettings = new LanGatewaySettings();
            LanGatewayProperties = new LanGatewayProperties();
        }

        public INetConfig NetConfig { get; set; }

        public string Name { get; set; }
        public Guid Id { get; set; }

        /// <summary>
        /// BluetoothAddress and NativeMac are two names for NetConfig.MacAddress; writing either
        /// changes both, and replacing NetConfig replaces the value they return.
        /// </summary>
        public string BluetoothAddress
        {
            get { return NetConfig.MacAddress; }
            set { NetConfig.MacAddress = value; }
        }

        public string NativeMac
        {
            get { return NetConfig.MacAddress; }
            set { NetConfig.MacAddress = value; }
        }

        public string BluetoothName { get; set; }
        public string SerialNumber { get; set; }

        public Guid LanGatewayId { get; set; }

        /// <summary>
        /// Setting this pushes the same value to the OnlineState of every connected timer;
        /// AwsOnlineState does the same, so the timers hold whichever of the two was set last.
        /// </summary>
        public bool LanOnlineState
        {
            get { return _lanOnlineState; }
            set
            {
                _lanOnlineState = value;

                // The null-conditional chain skips the loop when the settings or the timer list is
                // null or empty.
                if (LanGatewaySettings?.ConnectedTimers?.Count > 0)
                {
                    foreach (var timer in LanGatewaySettings.ConnectedTimers)
                    {
                        timer.OnlineState = value;
                    }
                }
            }
        }

        public bool AwsOnlineState
        {
            get { return _awsOnlineState; }
            set
            {
                _awsOnlineState = value;

                if (LanGatewaySettings?.ConnectedTimers?.Count > 0)
                {
                    foreach (var timer in LanGatewaySettings.ConnectedTimers)
                    {
                        timer.OnlineState = value;
                    }
                }
            }
        }

        public DateTime LastSync { get; set; }
        public ILanGatewayProperties LanGatewayProperties { get; set; }
        public ILanGatewaySettings LanGatewaySettings { get; set; }
        public DeviceInfo DeviceInfo { get; set; }

        public string Pin { get; set; }

        public string TemporaryPin { get; set; }
        public bool IsPinProtected { get; set; }
        public bool IsFromStatus { get; set; }
        public bool ConnectedToAws { get; set; }
        public bool IsDeviceUpToDate { get; set; }

        public long LastModified
        {
            get { return _lastModified; }
            set
            {
                // Assigning an unchanged value returns early, so IsDeviceUpToDate is recomputed
                // only on a real change.
                if (_lastModified == value) return;

                _lastModified = value;

                UpdateUpToDate();
            }
        }

        public long LastTransmitted
        {
            get { return _lastTransmitted; }
            set
            {
                if (_lastTransmitted == value) return;

                _lastTransmitted = value;

                UpdateUpToDate();
            }
        }

        #region ILanGateway

        /// <summary>
        /// Scalar children come first, then the nested NetConfig, properties and settings elements;
        /// any of those three that is null is left out, and FromXml accepts their absence.
        /// </summary>
        public string ToXml()
        {
            var lanGateway = new System.Xml.Linq.XElement(XmlConsts.LANGATEWAY_PROPERTY);

            lanGateway.Add(new System.Xml.Linq.XElement(XmlConsts.LANGATEWAY_PARAMETER_ID, LanGatewayId));
            lanGateway.Add(new System.Xml.Linq.XElement(XmlConsts.TIMER_PARAMETER_NAME,
                                                        Name.RemoveInvalidWelnodexChars()));
            lanGateway.Add(new System.Xml.Linq.XElement(XmlConsts.TIMER_PARAMETER_MAC_ADDRESS,
                                                        BluetoothAddress.RemoveInvalidXmlChars()));
            lanGateway.Add(new System.Xml.Linq.XElement(XmlConsts.TIMER_PARAMETER_SERIAL_NUMBER,
                                                        SerialNumber.RemoveInvalidXmlChars()));
            lanGateway.Add(new System.Xml.Linq.XElement(XmlConsts.LANGATEWAY_PARAMETER_AWSCONNECTED, ConnectedToAws));
            lanGateway.Add(new System.Xml.Linq.XElement(XmlConsts.LANGATEWAY_PARAMETER_ISFROMSTATUS, IsFromStatus));
            lanGateway.Add(new System.Xml.Linq.XElement(XmlConsts.LANGATEWAY_PARAMETER_ISPINPROTECTED, IsPinProtected));
            // The "O" round-trip pattern is what FromXml passes to ParseExact, so the timestamp
            // comes back with the same value.
            lanGateway.Add(new System.Xml.Linq.XElement(XmlConsts.LANGATEWAY_PARAMETER_LASTSYNC,
                                                        LastSync.ToString("O").RemoveInvalidXmlChars()));

            // The pin element is written only for a non-empty pin, and it holds the Encrypt result
            // rather than the plain value.
            if (!string.IsNullOrEmpty(Pin))
            {
                lanGateway.Add(new System.Xml.Linq.XElement(XmlConsts.TIMER_PARAMETER_PIN, Pin.Encrypt()));
            }

            if (NetConfig != null)
            {
                var xmlNetConfig = NetConfig.ToXml();

                lanGateway.Add(xmlNetConfig);
            }

            if (LanGatewayProperties != null)
            {
                var xmlLanGatewayProperties = LanGatewayProperties.ToXml();

                lanGateway.Add(xmlLanGatewayProperties);
            }

            if (LanGatewaySettings != null)
            {
                var xmlLanGatewaySettings = LanGatewaySettings.ToXml();

                lanGateway.Add(xmlLanGatewaySettings);
            }

            return lanGateway.ToString();
        }

        /// <summary>
        /// Missing string elements become empty strings, missing flags become false, and a missing
        /// id or lastSync becomes the type default; a present but malformed id or date makes
        /// Guid.Parse or ParseExact throw, with the earlier properties already assigned.
        /// </summary>
        public void FromXml(string xmlContent)
        {
            var document = System.Xml.Linq.XDocument.Parse(xmlContent);

            Name = document.Root?.Element(XmlConsts.TIMER_PARAMETER_NAME)?.Value ?? "";

            SerialNumber = document.Root?.Element(XmlConsts.TIMER_PARAMETER_SERIAL_NUMBER)?.Value ?? "";
            // This writes into the current NetConfig; if the XML also holds a netconfig element,
            // that object is replaced below and the MAC then comes from the nested element
            // instead.
            BluetoothAddress = document.Root?.Element(XmlConsts.TIMER_PARAMETER_MAC_ADDRESS)?.Value ?? "";
            // Decrypt is applied to the element text; without a pin element Pin becomes empty.
            Pin = document.Root?.Element(XmlConsts.TIMER_PARAMETER_PIN)?.Value.Decrypt() ?? string.Empty;
            LanGatewayId = document.Root?.Element(XmlConsts.LANGATEWAY_PARAMETER_ID) == null
                               ? default(Guid)
                               : Guid.Parse(document.Root?.Element(XmlConsts.LANGATEWAY_PARAMETER_ID)?.Value);
            // Convert.ToBoolean reads the "true" and "false" text that XElement writes for the
            // bool values in ToXml.
            ConnectedToAws = document.Root?.Element(XmlConsts.LANGATEWAY_PARAMETER_AWSCONNECTED) != null &&
                             Convert.ToBoolean(document.Root?.Element(XmlConsts.LANGATEWAY_PARAMETER_AWSCONNECTED)?.Value);
            IsFromStatus = document.Root?.Element(XmlConsts.LANGATEWAY_PARAMETER_ISFROMSTATUS) != null &&
                           Convert.ToBoolean(document.Root?.Element(XmlConsts.LANGATEWAY_PARAMETER_ISFROMSTATUS)?.Value);
            IsPinProtected = document.Root?.Element(XmlConsts.LANGATEWAY_PARAMETER_ISPINPROTECTED) != null &&
                             Convert.ToBoolean(document.Root?.Element(XmlConsts.LANGATEWAY_PARAMETER_ISPINPROTECTED)?.Value);
            LastSync = document.Root?.Element(XmlConsts.LANGATEWAY_PARAMETER_LASTSYNC) == null
                           ? default(DateTime)
                           : DateTime.ParseExact(document.Root?.Element(XmlConsts.LANGATEWAY_PARAMETER_LASTSYNC)?.Value,
                                                 "O",
                                                 CultureInfo.InvariantCulture);

            var xmlLanGatewayProperties = document.Root?.Element(XmlConsts.LANGATEWAY_PARAMETER_PROPERTIES);

            // Properties and settings are reset before reading, so nothing from the previous state
            // survives even when their elements are missing; NetConfig, by contrast, is kept
            // unless the XML holds one.
            LanGatewayProperties = DataHelper.DefaultLanGatewayProperties();
            if (xmlLanGatewayProperties != null)
            {
                LanGatewayProperties.FromXml(xmlLanGatewayProperties);
            }

            var xmlLanGatewaySettings = document.Root?.Element(XmlConsts.LANGATEWAY_PARAMETER_SETTINGS);

            LanGatewaySettings = new LanGatewaySettings();
            if (xmlLanGatewaySettings != null)
            {
                LanGatewaySettings.FromXml(xmlLanGatewaySettings);
            }

            var xmlNetConfig = document.Root?.Element(XmlConsts.NETCONFIG_PROPERTY);

            if (xmlNetConfig != null)
            {
                NetConfig = new NetConfig();
                NetConfig.FromXml(xmlNetConfig);
            }
        }

        /// <summary>
        /// Needs LanGatewaySettings and its DaylightSavingTime, TimeZone, Gps, Language and
        /// ConnectedTimers to be non-null, since none of them is checked. The call changes state:
        /// pending service-hour resets on the channels are cleared, so a second call no longer
        /// sends them.
        /// </summary>
        public JObject ToJSON(bool isShadow)
        {
            var jsonObject = new JObject();

            // Talento Props

            jsonObject["dev_name"] = Name;
            jsonObject["dl_sav"] = LanGatewaySettings.DaylightSavingTime.ToJSON();
            // The offset is multiplied by 60 here and divided by 60 in FromJSON, e.g. 2 is sent as
            // 120 and 120 comes back as 2; the integer division drops any remainder on the way
            // back.
            jsonObject["tz_offs"] = LanGatewaySettings.TimeZone.UTCOffset * 60;
            // The flag is inverted: 24-hour mode sends 0 and 12-hour mode sends 1, matching
            // FromJSON, which sets Time24hMode when time_f is 0.
            jsonObject["time_f"] = !LanGatewaySettings.Time24hMode ? 1 : 0;
            // The first weekday is sent as a single bit, e.g. 0 gives 1 and 6 gives 64; the byte
            // cast keeps only the low eight bits, so values of 8 and up send 0.
            jsonObject["fdow"] = (byte) (1 << LanGatewaySettings.FirstDayOfWeek);
            jsonObject["gps"] = LanGatewaySettings.Gps.ToJSON();
            jsonObject["bl_time"] = LanGatewaySettings.DisplayLight;
            jsonObject["lang"] =
                (int)
                new PackageCreator().CultureInfoNameToByte(LanGatewaySettings.Language.Name);

            // A shadow document leaves out iot; FromJSON then treats the missing key as Aws
            // enabled.
            if (!isShadow)
            {
                jsonObject["iot"] = LanGatewaySettings.Aws ? 1 : 0;
            }

            if (LanGatewaySettings.ConnectedTimers.Count > 0)
            {
                // sys_cnt is built from the connected timers by JsonParser, and FromJSON hands it
                // back to JsonParser together with the systems object to rebuild the list.
                jsonObject["sys_cnt"] = JsonParser.ParseSysCount(LanGatewaySettings.ConnectedTimers);
                jsonObject["systems"] = new JObject();

                // Systems are keyed by their system number, as sys_cnt flags them, while channels
                // use keys starting at ch1 that map to index t - 1.
                for (var i = 0; i < LanGatewaySettings.ConnectedTimers.Count; i++)
                {
                    // Two timers with the same SystemCount map to the same key, so the later one
                    // replaces the earlier entry.
                    var system = string.Format("sys{0}", LanGatewaySettings.ConnectedTimers[i].SystemCount);
                    jsonObject["systems"][system] = new JObject();
                    jsonObject["systems"][system]["sys_name"] = LanGatewaySettings.ConnectedTimers[i]
                                                                                        .Name;
                    jsonObject["systems"][system]["ch_avail"] =
                        JsonParser.ParseAvailableChannels(
                            LanGatewaySettings.ConnectedTimers[i].TimerSettings.Channels);
                    jsonObject["systems"][system]["astro_corr"] =
                        LanGatewaySettings.ConnectedTimers[i].TimerSettings.IsAstroActive ? 1 : 0;
                    jsonObject["systems"][system]["channels"] = new JObject();

                    for (var t = 1; t <= LanGatewaySettings.ConnectedTimers[i].TimerSettings.Channels.Count; t++)
                    {
                        jsonObject["systems"][system]["channels"][string.Format("ch{0}", t)] =
                            new JObject();
                        jsonObject["systems"][system]["channels"][string.Format("ch{0}", t)]["name"]
                            = LanGatewaySettings.ConnectedTimers[i].TimerSettings.Channels[t - 1].Name;
                        jsonObject["systems"][system]["channels"][string.Format("ch{0}", t)][
                            "svc_tgt"]
                            = LanGatewaySettings.ConnectedTimers[i].TimerSettings.Channels[t - 1].ServiceHourCounter;

                        // "svc_cnt" is sent only as 0, and only when a reset is requested, so the
                        // counter is reset without any other value being sent; the request is then cleared.
                        if (LanGatewaySettings.ConnectedTimers[i].TimerSettings.Channels[t - 1]
                            .ResetServiceHourCountActual)
                        {
                            jsonObject["systems"][system]["channels"][string.Format("ch{0}", t)][
                                "svc_cnt"] = 0;
                            LanGatewaySettings.ConnectedTimers[i].TimerSettings.Channels[t - 1].ResetServiceHourCountActual = false;
                        }
                    }
                }
            }
            return jsonObject;
        }

        /// <summary>
        /// A null argument is ignored. Apart from the unset case, the incoming data wins only when
        /// its LastSync is strictly later, so an equal timestamp changes nothing.
        /// </summary>
        public void OverrideSettings(ILanGateway newLanGateway)
        {
            if (newLanGateway != null)
            {
                // Always override, if there is no last sync set
                // OR there is a new last sync
                if (newLanGateway.LastSync.Year == 1 || DateTime.Compare(newLanGateway.LastSync, LastSync) > 0)
                {
                    Name = newLanGateway.Name;

                    // The identity is taken over too, so after an override this object carries the
                    // other gateway's LanGatewayId.
                    LanGatewayId = newLanGateway.LanGatewayId;
                    LastSync = newLanGateway.LastSync;

                    // Settings are merged into the existing object, which must not be null, while
                    // properties are taken over as the very instance the other gateway holds, so
                    // later changes through either gateway affect both.
                    LanGatewaySettings.OverrideSettings(newLanGateway.LanGatewaySettings);
                    LanGatewayProperties = newLanGateway.LanGatewayProperties;

                    // Network data is merged only when the incoming config carries an address, and
                    // newLanGateway.NetConfig itself must not be null.
                    if (!string.IsNullOrEmpty(newLanGateway.NetConfig.Address))
                    {
                        NetConfig.OverrideSettings(newLanGateway.NetConfig);
                        BluetoothAddress = NetConfig.MacAddress;
                    }

                    // After a full override the gateway no longer counts as built from discovery
                    // status.
                    IsFromStatus = false;
                }
            }
        }

        /// <summary>
        /// Matches ConnectedTimers against the status for system numbers 0 to 4: a matching pair
        /// copies the two pin flags, a system only in the status is added as the status object
        /// itself, and a timer with no status is removed. For example timers {0, 2} against status
        /// {0, 1} update 0, add 1 and remove 2. Timers numbered outside 0 to 4 are left alone, and
        /// with duplicates only the first match per number is used.
        /// </summary>
        public void ApplyStatus(ILanGatewayStatus lanGatewayStatus)
        {
            IsPinProtected = lanGatewayStatus.IsPinProtected;

            for (int i = 0; i < 5; i++)
            {
                var status = lanGatewayStatus.Systems.FirstOrDefault(x => x.SystemCount == i);
                var timer = LanGatewaySettings.ConnectedTimers.FirstOrDefault(x => x.SystemCount == i);

                if (timer != null && status != null)
                {
                    timer.IsPinProtected = status.IsPinProtected;
                    timer.IsPinStored = status.IsPinStored;
                }
                else if (timer == null && status != null)
                {
                    LanGatewaySettings.ConnectedTimers.Add(status);
                }
                else if (status == null && timer != null)
                {
                    LanGatewaySettings.ConnectedTimers.Remove(timer);
                }
            }

            // URL and port are replaced together and only when the status carries a URL, while
            // OldAddress is always overwritten, even with a null IP.
            if (!string.IsNullOrEmpty(lanGatewayStatus.Url))
            {
                NetConfig.Url = lanGatewayStatus.Url;
                NetConfig.Port = lanGatewayStatus.Port;
            }

            NetConfig.OldAddress = lanGatewayStatus.IpAddress;
        }

        /// <summary>
        /// Same matching as the status overload, but the source is another gateway's connected
        /// timers, the pin itself is copied as well, and NetConfig is left unchanged.
        /// </summary>
        public void ApplyStatus(ILanGateway lanGateway)
        {
            IsPinProtected = lanGateway.IsPinProtected;

            Pin = lanGateway.Pin;

            for (int i = 0; i < 5; i++)
            {
                var status = lanGateway.LanGatewaySettings.ConnectedTimers.FirstOrDefault(x => x.SystemCount == i);
                var timer = LanGatewaySettings.ConnectedTimers.FirstOrDefault(x => x.SystemCount == i);

                if (timer != null && status != null)
                {
                    timer.IsPinProtected = status.IsPinProtected;
                    timer.IsPinStored = status.IsPinStored;
                }
                else if (timer == null && status != null)
                {
                    LanGatewaySettings.ConnectedTimers.Add(status);
                }
                else if (status == null && timer != null)
                {
                    LanGatewaySettings.ConnectedTimers.Remove(timer);
                }
            }
        }

        /// <summary>
        /// The copy gets a new LanGatewayId from the constructor and takes only the MAC, name,
        /// serial number and clones of settings and properties; Id, pin, flags, LastSync and the
        /// rest of NetConfig start at their defaults.
        /// </summary>
        public ILanGateway Clone()
        {
            var lanGateway = new LanGateway
                                 {
                                     BluetoothAddress = BluetoothAddress,
                                     Name = Name,
                                     SerialNumber = SerialNumber
                                 };

            if (LanGatewaySettings != null)
            {
                lanGateway.LanGatewaySettings = LanGatewaySettings.Clone();
            }

            if (LanGatewayProperties != null)
            {
                lanGateway.LanGatewayProperties = LanGatewayProperties.Clone();
            }

            return lanGateway;
        }

        #endregion

        /// <summary>
        /// Up to date means modified strictly before transmitted: LastModified 100 with
        /// LastTransmitted 150 gives true, and equal stamps give false.
        /// </summary>
        private void UpdateUpToDate()
        {
            var upToDate = LastModified < LastTransmitted;

            if (IsDeviceUpToDate != upToDate)
                IsDeviceUpToDate = upToDate;
        }

        /// <summary>
        /// Any exception while reading, such as a missing key cast to int or a malformed Guid, is
        /// logged and turns the result into null, so callers must check for null.
        /// </summary>
        public static ILanGateway FromJSON(JObject obj)
        {
            // Fallbacks exist only where a key is checked: bl_time defaults to 0x78, a missing iot
            // means Aws enabled, and sys_cnt 0 gives an empty timer list without reading systems;
            // time_f, tz_offs, lang, fdow and sys_cnt are cast to int without a check, so a
            // missing one throws.
            try
            {
                // An empty dev_name falls back to a fixed default name, but a missing one casts to
                // null and stays null. A missing or empty id gives a fresh Guid, and a missing
                // lastSync gives default(DateTime), which OverrideSettings treats as unset.
                // ble_ver keeps only its fourth underscore-separated part, e.g. "a_b_c_d" gives
                // "d", so a value with fewer parts throws; missing versions are stored as "-1".
                var result =
                    new LanGateway
                        {
                            Name = (string) obj["dev_name"] == string.Empty ? "Talento" : (string) obj["dev_name"],
                            LanGatewayId =
                                obj["id"] == null || (string) obj["id"] == string.Empty
                                    ? Guid.NewGuid()
                                    : Guid.Parse((string) obj["id"]),
                            LastSync =
                                obj["lastSync"] != null
                                    ? DateTime.ParseExact(
                                                          (string) obj["lastSync"],
                                                          "O",
                                                          CultureInfo.InvariantCulture)
                                    : default(DateTime),
                            LanGatewaySettings =
                                new LanGatewaySettings
                                    {
                                        Time24hMode = (int) obj["time_f"] == 0,
                                        DisplayLight =
                                            obj["bl_time"] != null ? (int) obj["bl_time"] : 0x78,
                                        TimeZone = new TimeZone().TimeZoneByOffset((int) obj["tz_offs"] / 60),
                                        Language =
                                            PackageReader.DisassembleLanguage(
                                                                              BitConverter.GetBytes(
                                                                                                    (int)
                                                                                                    obj["lang"])),
                                        FirstDayOfWeek =
                                            PackageReader.DisassembleFirstDayOfWeek(
                                                                                    BitConverter.GetBytes(
                                                                                                          (int)
                                                                                                          obj["fdow"])),
                                        Aws =
                                            obj["iot"] != null ? (int) obj["iot"] == 1 : true,
                                        Gps = GeoPoint.FromJSON((JArray) obj["gps"]),
                                        DaylightSavingTime = DaylightSavingTime.FromJSON((JArray) obj["dl_sav"]),
                                        ConnectedTimers =
                                            (int) obj["sys_cnt"] == 0
                                                ? new AsyncObservableCollection<ITimer>()
                                                : new AsyncObservableCollection<ITimer>(
                                                                                        JsonParser.ParseConnectedTimers(
                                                                                                                        (int
                                                                                                                         ) obj["sys_cnt"],
                                                                                                                        (JObject
                                                                                                                         ) obj["systems"]))
                                    },
                            LanGatewayProperties =
                                new LanGatewayProperties
                                    {
                                        BleModuleFirmwareVersion =
                                            (string) obj["ble_ver"] == null || (string) obj["ble_ver"] == string.Empty
                                                ? "-1"
                                                : ((string) obj["ble_ver"]).Split('_')[3],
                                        LanModuleFirmwareVersion =
                                            (string) obj["lan_ver"] == null || (string) obj["lan_ver"] == string.Empty
                                                ? "-1"
                                                : (string) obj["lan_ver"],
                                        Manufacturer = "Grässlin GmbH"
                                    }
                        };

                return result;
            }
            catch (Exception e)
            {
                Logger.Write(Level.Error, string.Format("{0}->{1}: {2}", "LanGateway", "FromJSON", e));

                return null;
            }
        }

        /// <summary>
        /// The nested initializers write into the NetConfig and LanGatewaySettings the constructor
        /// created rather than replacing them. The result is flagged IsFromStatus, which
        /// OverrideSettings clears once newer data is applied.
        /// </summary>
        public static ILanGateway FromStatus(ILanGatewayStatus lanGatewayStatus)
        {
            var lanGateway = new LanGateway
            {
                Name = lanGatewayStatus.Name,
                BluetoothAddress = lanGatewayStatus.MacAddress,
                NetConfig =
                {
                    MacAddress = lanGatewayStatus.MacAddress,
                    Address = lanGatewayStatus.IpAddress,
                    Url = lanGatewayStatus.Url,
                    Port = lanGatewayStatus.Port
                },
                IsPinProtected = lanGatewayStatus.IsPinProtected,
                IsFromStatus = true,
                LanGatewaySettings = { ConnectedTimers = new AsyncObservableCollection<ITimer>(lanGatewayStatus.Systems) }
            };

            return lanGateway;
        }
    }
}
