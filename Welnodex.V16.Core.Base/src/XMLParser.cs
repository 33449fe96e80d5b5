/*
 * Converts timer objects to and from an XML tree built with LINQ to XML. Writing starts at
 * TimerToXml, which writes the timer's scalar fields and then hands settings, properties and
 * switching programs to helper methods that each return one subtree. Reading starts at ParseTimer,
 * which walks the same element names back into Timer, TimerSettings, TimerProperties and
 * TimerProgram objects. When an element is missing on read, each field falls back to its own
 * default. Present values that fail to convert generally throw out of the call; tick counts are
 * the exception. Element names come from XmlConsts, so both directions depend on those constants
 * matching.
 */
using Welnodex.V16.Core.Base.Xml;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using System;
using System.Linq;
using Welnodex.V16.Core.Interfaces.Utils;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Base.Helper;
using System.Xml.Linq;
using System.Collections.Generic;
using Welnodex.V16.Core.Interfaces.Utils.Definitions;
using System.Collections.ObjectModel;

namespace Welnodex.V16.Core.Base
{
    /// <summary>
    /// Holds no fields, so one instance can serve any number of calls. Every method works only on
    /// its arguments and the XML or objects it returns, apart from the static Logger used by
    /// ParseTicks.
    /// </summary>
    public class XMLParser
    {
        #region public mathods

        /// <summary>
        /// Serializes through TimerToXml and returns the element's text via XElement.ToString,
        /// which is indented and has no XML declaration. ParseTimer accepts that text back, since
        /// XDocument.Parse takes a bare root element.
        /// </summary>
        public string TimerToXmlString(ITimer timer)
        {
            return TimerToXml(timer).ToString();
        }

        /// <summary>
        /// Builds the root element in a fixed order: scalar fields first, then the settings,
        /// properties and switching-program subtrees. The order does not matter to ParseTimer,
        /// which looks up every child by name.
        /// </summary>
        public XElement TimerToXml(ITimer timer)
        {
            XElement root = new XElement(XmlConsts.TIMER_PROPERTY);

            // Id goes under the TIMER_PARAMETER_BLE_GUID name and TimerID under
            // TIMER_PARAMETER_ID. ParseTimer reads both back with Guid.Parse, so both must stay in
            // Guid text form.
            root.Add(new XElement(XmlConsts.TIMER_PARAMETER_BLE_GUID, timer.Id));
            root.Add(new XElement(XmlConsts.TIMER_PARAMETER_ID, timer.TimerID));
            root.Add(new XElement(XmlConsts.TIMER_PARAMETER_NAME, XmlHelper.RemoveInvalidXmlCharsInTimerName(timer)));
            // LastModified and LastTransmitted are written as raw numbers. ParseTimer reads them
            // back as tick counts through ParseTicks.
            root.Add(new XElement(XmlConsts.TIMER_PARAMETER_LAST_MODIFIED, timer.LastModified));
            root.Add(new XElement(XmlConsts.TIMER_PARAMETER_LAST_TRANSMITTED, timer.LastTransmitted));
            root.Add(new XElement(XmlConsts.TIMER_PARAMETER_TEMPLATE, timer.IsTimerTemplate));
            root.Add(new XElement(XmlConsts.TIMER_PARAMETER_MAC_ADDRESS, XmlHelper.RemoveInvalidXmlChars(timer.BluetoothAddress)));
            root.Add(new XElement(XmlConsts.TIMER_PARAMETER_SERIAL_NUMBER, XmlHelper.RemoveInvalidXmlChars(timer.SerialNumber)));
            // The PIN is stored only in encrypted form. ParseTimer calls EncryptionHelper.Decrypt
            // on the same element, so these two helper calls must stay a matching pair.
            root.Add(new XElement(XmlConsts.TIMER_PARAMETER_PIN, EncryptionHelper.Encrypt(timer.Pin)));
            root.Add(new XElement(XmlConsts.TIMER_PARAMETER_SYSTEMCOUNT, timer.SystemCount));
            root.Add(new XElement(XmlConsts.TIMER_PARAMETER_ISFROMSTATUS, timer.IsFromStatus));

            // Both subtrees are always added, even for null settings or properties, because each
            // helper returns an empty element in that case.
            root.Add(TimerSettingsToXml(XmlConsts.TIMER_PARAMETER_SETTINGS, timer.TimerSettings));
            root.Add(TimerPropertiesToElement(XmlConsts.TIMER_PARAMETER_PROPERTIES, timer.TimerProperties));

            // A null TimerProgram still yields an empty switching-programs element, because
            // SwitchingProgramsToXml skips a null list. Reading that back produces a TimerProgram
            // with no programs rather than a null one.
            root.Add(SwitchingProgramsToXml(XmlConsts.TIMER_PARAMETER_SWITCHING_PROGRAMS, timer.TimerProgram?.SwitchingPrograms));

            return root;
        }

        /// <summary>
        /// Returns an element with the name the caller passes. Null settings give an empty element.
        /// Optional parts (channels, daylight saving time, GPS, time zone, language, extensions,
        /// customer info) are written only when non-null. The display light, flags and HasChanged
        /// are always written, so ParseTimerSettings must accept any optional part being absent.
        /// </summary>
        public XElement TimerSettingsToXml(string nodeName, ITimerSettings timerSettings)
        {
            XElement root = new XElement(nodeName);

            if (timerSettings != null)
            {
                if (timerSettings.TimerChannels != null)
                {
                    root.Add(ChannelsToXml(XmlConsts.TIMER_SETTINGS_PARAMETER_CHANNELS, timerSettings.TimerChannels));
                }

                // Value fields here are written either raw or with ToString. Both forms come back
                // through Convert in ParseTimerSettings, and Convert.ToBoolean accepts both "True"
                // and "true".
                root.Add(new XElement(XmlConsts.TIMER_SETTINGS_PARAMETER_DISPLAY_LIGHT, timerSettings.DisplayLight));

                if (timerSettings.DaylightSavingTime != null)
                {
                    root.Add(DaylightSavingTimeToXml(XmlConsts.TIMER_SETTINGS_PARAMETER_DAYLIGHT_SAVING_TIME, timerSettings.DaylightSavingTime));
                }

                if (timerSettings.Gps != null)
                {
                    // GPS is written under GEO_POINT_PROPERTY, the same name ParseTimerSettings
                    // passes to XmlHelper.ParseGeoPoint.
                    root.Add(XmlHelper.GeoPointToElement(XmlConsts.GEO_POINT_PROPERTY, timerSettings.Gps));
                }

                root.Add(new XElement(XmlConsts.TIMER_SETTINGS_PARAMETER_FIRST_DAY_OF_WEEK, timerSettings.FirstDayOfWeek.ToString()));
                root.Add(new XElement(XmlConsts.TIMER_SETTINGS_PARAMETER_24_HOUR_MODE, timerSettings.Time24hMode.ToString()));
                root.Add(new XElement(XmlConsts.TIMER_SETTINGS_PARAMETER_ASTRO_ACTIVE, timerSettings.IsAstroActive.ToString()));
                root.Add(new XElement(XmlConsts.TIMER_SETTINGS_PARAMETER_TIME_SYNC, timerSettings.TimeSync.ToString()));

                if (timerSettings.TimeZone != null)
                {
                    // Only the UTC offset is written, not the zone itself. ParseTimerSettings
                    // rebuilds the zone from that number via TimeZoneByOffset.
                    root.Add(new XElement(XmlConsts.TIMER_SETTINGS_PARAMETER_TIMEZONE, timerSettings.TimeZone.UTCOffset));
                }

                if (timerSettings.Language != null)
                {
                    // Stores the culture name, for example "de-DE", which ParseTimerSettings
                    // passes straight to the CultureInfo constructor.
                    root.Add(new XElement(XmlConsts.TIMER_SETTINGS_PARAMETER_LANGUAGE, timerSettings.Language.Name));
                }

                if (timerSettings.Extensions != null)
                {
                    root.Add(TimerExtensionsToXml(XmlConsts.TIMER_PARAMETER_EXTENSIONS, timerSettings.Extensions));
                }

                if (timerSettings.CustomerInfo != null)
                {
                    var customerInfo = timerSettings.CustomerInfo;
                    // Customer info uses literal element names rather than XmlConsts.
                    // ParseCustomerInfo reads the same five literals, so renaming one side alone
                    // loses that field on reload.
                    var ciElement = new XElement("CustomerInfo");
                    root.Add(ciElement);
                    ciElement.Add(
                        new XElement("CustomerName", customerInfo.CustomerName),
                        new XElement("CustomerAdditionalInfo", customerInfo.CustomerAdditionalInfo),
                        new XElement("CustomerAddress", customerInfo.CustomerAddress),
                        new XElement("CustomerNumber", customerInfo.CustomerNumber),
                        new XElement("PIN", customerInfo.PIN)
                    );
                }

                // HasChanged is written last; ParseTimerSettings reads it by name, so its position
                // carries no meaning.
                root.Add(new XElement(XmlConsts.TIMER_SETTINGS_PARAMETER_HAS_CHANGED, timerSettings.HasChanged.ToString()));
            }

            return root;
        }

        /// <summary>
        /// Reads a settings element back into a new TimerSettings. A null node yields null, but an
        /// empty node yields an object filled with the defaults below. Each scalar falls back to
        /// its default only when its element is missing. A present element whose text Convert
        /// cannot handle throws and aborts the whole call.
        /// </summary>
        public ITimerSettings ParseTimerSettings(XElement xmlNode)
        {
            if (xmlNode == null)
            {
                return null;
            }

            ITimerSettings timerSettings = new TimerSettings();
            // Accepts the channel list under either the current or the deprecated element name.
            // When both exist, the current one wins.
            var channelNode = xmlNode.Element(XmlConsts.TIMER_SETTINGS_PARAMETER_CHANNELS) ?? xmlNode.Element(XmlConsts.TIMER_SETTINGS_PARAMETER_CHANNELS_DEPRECATED);
            timerSettings.TimerChannels = ParseChannels(channelNode);
            // Extensions are parsed before UpdateChannels so that both lists are in place when it
            // runs.
            timerSettings.Extensions = ParseExtensions(xmlNode.Element(XmlConsts.TIMER_PARAMETER_EXTENSIONS));
            // Runs only after both TimerChannels and Extensions are assigned, so it sees the final
            // contents of both lists.
            timerSettings.UpdateChannels();
            // Present but empty DisplayLight text makes Convert.ToInt32 throw FormatException;
            // only a missing element gives 0.
            timerSettings.DisplayLight = xmlNode.Element(XmlConsts.TIMER_SETTINGS_PARAMETER_DISPLAY_LIGHT) is XElement dl
                ? Convert.ToInt32(dl.Value)
                : 0;

            var dstNode = xmlNode.Element(XmlConsts.TIMER_SETTINGS_PARAMETER_DAYLIGHT_SAVING_TIME);

            if (dstNode != null)
            {
                // IsEmpty is true only for a self-closing element, so only that form skips reading
                // the mode and dates. An element written with a start and end tag is still read,
                // even with no children.
                if (!dstNode.IsEmpty)
                {
                    var modeNode = dstNode.Element("Mode");
                    // A missing or self-closing Mode child turns into an empty string, which the
                    // IsDefined check below rejects.
                    string modeString = modeNode != null && !modeNode.IsEmpty ? modeNode.Value : "";

                    // Enum.IsDefined with a string matches names case-sensitively. Only an exact
                    // mode name, as DaylightSavingTimeToXml writes with ToString, replaces
                    // DaylightSavingTime. Any other text leaves the object as it was, even though
                    // Enum.Parse itself would ignore case.
                    if (Enum.IsDefined(typeof(DaylightSavingTimeMode), modeString))
                    {
                        timerSettings.DaylightSavingTime = new DaylightSavingTime
                        {
                            Mode = (DaylightSavingTimeMode)Enum.Parse(typeof(DaylightSavingTimeMode), modeString, true),
                        };
                    }

                    // The fixed dates use the same literal child names that
                    // DaylightSavingTimeToXml writes. XmlHelper.ParseDateTime receives null when a
                    // child is missing.
                    timerSettings.DaylightSavingTime.FixedDateSummer = XmlHelper.ParseDateTime(dstNode.Element("FixedDateSummer"));
                    timerSettings.DaylightSavingTime.FixedDateWinter = XmlHelper.ParseDateTime(dstNode.Element("FixedDateWinter"));
                }
            }
            else
            {
                // With no daylight-saving element at all, the mode falls back to
                // DefaultValues.DayLightSavingTimeMode.
                timerSettings.DaylightSavingTime.Mode = DefaultValues.DayLightSavingTimeMode;
            }

            // XmlHelper.ParseGeoPoint receives null when no GPS element exists.
            timerSettings.Gps = XmlHelper.ParseGeoPoint(xmlNode.Element(XmlConsts.GEO_POINT_PROPERTY));
            // Defaults for missing elements: first day of week 1, 24-hour mode on, astro off, time
            // sync on. FirstDayOfWeek goes through Convert.ToInt16, so text outside the short
            // range throws OverflowException.
            timerSettings.FirstDayOfWeek = xmlNode.Element(XmlConsts.TIMER_SETTINGS_PARAMETER_FIRST_DAY_OF_WEEK) is XElement fd
                ? Convert.ToInt16(fd.Value)
                : 1;
            timerSettings.Time24hMode = xmlNode.Element(XmlConsts.TIMER_SETTINGS_PARAMETER_24_HOUR_MODE) is XElement _24h
                ? Convert.ToBoolean(_24h.Value)
                : true;
            timerSettings.IsAstroActive = xmlNode.Element(XmlConsts.TIMER_SETTINGS_PARAMETER_ASTRO_ACTIVE) is XElement aa
                ? Convert.ToBoolean(aa.Value)
                : false;
            timerSettings.TimeSync = xmlNode.Element(XmlConsts.TIMER_SETTINGS_PARAMETER_TIME_SYNC) is XElement ts
                ? Convert.ToBoolean(ts.Value)
                : true;

            // The language is set only when its element exists; otherwise TimerSettings keeps its
            // initial value.
            if (xmlNode.Element(XmlConsts.TIMER_SETTINGS_PARAMETER_LANGUAGE) is XElement lang)
            {
                timerSettings.Language = new System.Globalization.CultureInfo(lang.Value);
            }

            TimeZone tz = new TimeZone();

            // The time zone is rebuilt from an offset in minutes, the unit the fallback computes
            // with TotalMinutes. A missing element leaves TimeZone untouched. A present but empty
            // one falls back to the machine's local offset.
            if (xmlNode.Element(XmlConsts.TIMER_SETTINGS_PARAMETER_TIMEZONE) is XElement tzOffset)
            {
                if (!tzOffset.Value.Equals(""))
                {
                    timerSettings.TimeZone = tz.TimeZoneByOffset(Convert.ToInt32(tzOffset.Value));
                }
                else
                {
                    // Takes the offset at a fixed January date rather than now, so the fallback
                    // does not move with the current daylight-saving state. A zone at UTC+1 that
                    // moves to UTC+2 in summer yields 60, not 120. The date string reads the same
                    // whether parsed day-first or month-first.
                    timerSettings.TimeZone = tz.TimeZoneByOffset((int) TimeZoneInfo.Local.GetUtcOffset(DateTime.Parse("01-01-2000")).TotalMinutes);
                }
            }

            // Must run after TimerChannels is parsed, because it writes legacy service-hour counts
            // into those channel objects by position.
            ReadDeprecatedServiceHourCounter(xmlNode, timerSettings);

            // ParseCustomerInfo never returns null, so parsed settings always carry a
            // CustomerInfo. A later TimerSettingsToXml therefore always writes that element.
            timerSettings.CustomerInfo = ParseCustomerInfo(xmlNode.Element("CustomerInfo"));
            // HasChanged is true only when the element is present and reads as true.
            timerSettings.HasChanged = xmlNode.Element(XmlConsts.TIMER_SETTINGS_PARAMETER_HAS_CHANGED) is XElement hc && Convert.ToBoolean(hc.Value);

            return timerSettings;
        }

        /// <summary>
        /// Supports an older layout in which service-hour counters lived in a separate list beside
        /// the channels. It acts only when the first channel under the current channels element has
        /// no next-service child. That includes the case where channels were stored under the
        /// deprecated name, because this check looks only at the current name.
        /// </summary>
        private void ReadDeprecatedServiceHourCounter(XElement xmlNode, ITimerSettings timerSettings)
        {
            if (xmlNode.Element(XmlConsts.TIMER_SETTINGS_PARAMETER_CHANNELS)?.Element(XmlConsts.CHANNEL_PROPERTY)?.Element(XmlConsts.CHANNEL_PARAMETER_NEXT_SERVICE) == null)
            {
                var serviceCounterElement = xmlNode.Element(XmlConsts.TIMER_SETTINGS_PARAMETER_CHANNEL_SERVICE_HOURS_DEPRECATED);

                if (serviceCounterElement != null)
                {
                    // Counters are matched to channels by position. With three counter elements
                    // and two channels, channel 0 gets the first, channel 1 the second, and the
                    // third is ignored. Convert.ToUInt32 throws on negative or non-numeric text.
                    IEnumerable<XElement> nodes = serviceCounterElement.Elements(XmlConsts.TIMER_SETTINGS_PARAMETER_SERVICE_HOUR_COUNTER_DEPRECATED);

                    int counter = 0;

                    foreach (XElement node in nodes)
                    {
                        if (counter < timerSettings.TimerChannels.Count)
                        {
                            timerSettings.TimerChannels[counter].ServiceHourCounter = Convert.ToUInt32(node.Value);
                        }

                        counter++;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the capability fields of ITimerProperties. Null properties give an empty element,
        /// which ParseTimer reads through ParseTimerProperties into zero, false and empty values
        /// for each field it assigns.
        /// </summary>
        private XElement TimerPropertiesToElement(string nodename, ITimerProperties properties)
        {
            XElement root = new XElement(nodename);

            if (properties != null)
            {
                // ChannelCount is written as text; ParseTimerProperties reads it back with
                // Convert.ToInt32.
                root.Add(new XElement(XmlConsts.TIMER_PROPERTIES_PARAMETER_CHANNELS, properties.ChannelCount.ToString()));
                root.Add(new XElement(XmlConsts.TIMER_PROPERTIES_PARAMETER_ADVANCED_MODE, properties.AdvancedMode.ToString()));
                root.Add(new XElement(XmlConsts.TIMER_PROPERTIES_PARAMETER_ASTRO, properties.Astro.ToString()));
                root.Add(new XElement(XmlConsts.TIMER_PROPERTIES_PARAMETER_BLUETOOTH, properties.Bluetooth.ToString()));
                root.Add(new XElement(XmlConsts.TIMER_PROPERTIES_PARAMETER_FIRMWARE, properties.FirmwareVersion));
                root.Add(new XElement(XmlConsts.TIMER_PROPERTIES_PARAMETER_MAX_PROGRAMS_WITH_DATE, properties.MaxNumberProgramsWithDate));
                root.Add(new XElement(XmlConsts.TIMER_PROPERTIES_PARAMETER_MAX_PROGRAMS_TOTAL, properties.MaxTotalNumberOfPrograms));
                root.Add(new XElement(XmlConsts.TIMER_PROPERTIES_PARAMETER_MAX_CHANNEL_EXTENSIONS, properties.MaxChannelExtensions));
                root.Add(new XElement(XmlConsts.TIMER_PROPERTIES_PARAMETER_MEMORY_SPACES, properties.MemorySpaces));
                root.Add(new XElement(XmlConsts.TIMER_PROPERTIES_PARAMETER_MANUFACTURER, XmlHelper.RemoveInvalidXmlChars(properties.Manufacturer)));
                // TimerType itself is not written. ParseTimerProperties derives it from this type
                // name through DeviceInfo.GetDeviceTypeByString.
                root.Add(new XElement(XmlConsts.TIMER_PROPERTIES_PARAMETER_TIMER_TYPE_NAME, XmlHelper.RemoveInvalidXmlChars(properties.TimerTypeName)));
                // The OEM fields are written with ToString and read back through DeviceInfo
                // lookups by that same string.
                root.Add(new XElement(XmlConsts.TIMER_PROPERTIES_PARAMETER_OEM_TIMER_TYPE, properties.OemTimerType.ToString()));
                root.Add(new XElement(XmlConsts.TIMER_PROPERTIES_PARAMETER_OEM_VERSION, properties.OEMVersion.ToString()));
            }

            return root;
        }

        /// <summary>
        /// Writes one extension element per entry, in list order. An empty list gives an empty
        /// container.
        /// </summary>
        private XElement TimerExtensionsToXml(string nodename, List<IExtension> extensions)
        {
            XElement root = new XElement(nodename);

            foreach (IExtension extension in extensions)
            {
                // An extension that is not an IChannelExtension becomes an empty extension
                // element, because the cast yields null and ChannelExtensionToXml then adds
                // nothing.
                XElement element = ChannelExtensionToXml(XmlConsts.EXTENSION_PROPERTY, extension as IChannelExtension);
                root.Add(element);
            }

            return root;
        }

        /// <summary>
        /// Writes the channel offset and the extension's own channel list. It reuses ChannelsToXml,
        /// so extension channels have the same element layout as the main channels.
        /// </summary>
        private XElement ChannelExtensionToXml(string nodename, IChannelExtension extension)
        {
            XElement root = new XElement(nodename);

            if (extension != null)
            {
                XElement offset = new XElement(XmlConsts.EXTENSION_PARAMETER_OFFSET, extension.ChannelOffset.ToString());
                root.Add(offset);

                XElement channels = ChannelsToXml(XmlConsts.EXTENSION_PARAMETER_CHANNELS, extension.Channels);
                root.Add(channels);
            }

            return root;
        }

        /// <summary>
        /// Writes one channel as id, name, offset and service-hour count, the four children
        /// ParseChannel reads. A null channel becomes an empty channel element.
        /// </summary>
        private XElement ChannelToXml(IChannel channel)
        {
            XElement root = new XElement(XmlConsts.CHANNEL_PROPERTY);

            if (channel != null)
            {
                XElement id = new XElement(XmlConsts.CHANNEL_PARAMETER_ID, channel.Id);
                root.Add(id);

                XElement name = new XElement(XmlConsts.CHANNEL_PARAMETER_NAME, XmlHelper.RemoveInvalidXmlChars(channel.Name));
                root.Add(name);

                XElement offset = new XElement(XmlConsts.CHANNEL_PARAMETER_OFFSET, channel.Offset);
                root.Add(offset);

                // The service-hour count is written under CHANNEL_PARAMETER_NEXT_SERVICE. Its
                // presence on the first channel is what tells ReadDeprecatedServiceHourCounter to
                // skip the legacy list.
                XElement serviceTimer = new XElement(XmlConsts.CHANNEL_PARAMETER_NEXT_SERVICE, channel.ServiceHourCounter);
                root.Add(serviceTimer);
            }

            return root;
        }

        /// <summary>
        /// Writes the mode by enum name, which is the exact-case form ParseTimerSettings requires.
        /// The two fixed dates go through XmlHelper.DateToElement.
        /// </summary>
        private XElement DaylightSavingTimeToXml(string nodename, DaylightSavingTime dst)
        {
            XElement root = new XElement(nodename);
            root.Add(new XElement("Mode", dst.Mode.ToString()));
            root.Add(XmlHelper.DateToElement("FixedDateSummer", dst.FixedDateSummer));
            root.Add(XmlHelper.DateToElement("FixedDateWinter", dst.FixedDateWinter));

            return root;
        }

        /// <summary>
        /// Parses a complete timer document; XDocument.Parse throws XmlException on malformed text.
        /// Fields are read in an order that matters: properties come before the name and settings,
        /// because the default name uses the timer type name and the default settings use the
        /// channel count. Each field has its own fallback when its element is missing.
        /// </summary>
        public ITimer ParseTimer(string xmlContent)
        {
            var xdoc = XDocument.Parse(xmlContent);
            var timer = new Timer();

            // A missing timestamp becomes the current time. A present but unparsable one becomes 0
            // through ParseTicks; for example, text "abc" yields 0 ticks, not now.
            timer.LastModified = xdoc.Root?.Element(XmlConsts.TIMER_PARAMETER_LAST_MODIFIED) is XElement lm
                ? ParseTicks(lm.Value) : DateTime.Now.Ticks;

            timer.LastTransmitted = xdoc.Root?.Element(XmlConsts.TIMER_PARAMETER_LAST_TRANSMITTED) is XElement lt
                ? ParseTicks(lt.Value) : DateTime.Now.Ticks;

            // Serial number and address are taken as stored text; a missing element gives an empty
            // string.
            timer.SerialNumber = xdoc.Root?.Element(XmlConsts.TIMER_PARAMETER_SERIAL_NUMBER) is XElement sn
                ? sn.Value : "";

            timer.BluetoothAddress = xdoc.Root?.Element(XmlConsts.TIMER_PARAMETER_MAC_ADDRESS) is XElement mac
                ? mac.Value : "";

            // Boolean fields are true only when present and accepted by Convert.ToBoolean. A
            // present non-boolean value throws FormatException.
            timer.IsTimerTemplate = xdoc.Root?.Element(XmlConsts.TIMER_PARAMETER_TEMPLATE) is XElement tt &&  Convert.ToBoolean(tt.Value);

            // The stored PIN text is decrypted on read, matching the encryption in TimerToXml. A
            // missing element gives an empty PIN.
            timer.Pin = xdoc.Root?.Element(XmlConsts.TIMER_PARAMETER_PIN) is XElement pn
                ? EncryptionHelper.Decrypt(pn.Value) : "";

            // SystemCount goes through Convert.ToInt16, so values outside the short range throw
            // OverflowException.
            timer.SystemCount = xdoc.Root?.Element(XmlConsts.TIMER_PARAMETER_SYSTEMCOUNT) is XElement sc
                ? Convert.ToInt16(sc.Value) : 0;

            timer.IsFromStatus = xdoc.Root?.Element(XmlConsts.TIMER_PARAMETER_ISFROMSTATUS) is XElement ifs && Convert.ToBoolean(ifs.Value);

            // Guid.Parse throws FormatException on malformed text, so a damaged id element aborts
            // the parse. Only a missing element gives Guid.Empty.
            timer.Id = xdoc.Root?.Element(XmlConsts.TIMER_PARAMETER_BLE_GUID) is XElement gd
                ? Guid.Parse(gd.Value) : Guid.Empty;

            // TimerID accepts the current element name or the deprecated one, preferring the
            // current. new Guid() equals Guid.Empty.
            timer.TimerID = (xdoc.Root?.Element(XmlConsts.TIMER_PARAMETER_ID) ?? xdoc.Root?.Element(XmlConsts.TIMER_PARAMETER_ID_DEPRECATED)) is XElement id
                ? Guid.Parse(id.Value) : new Guid();

            if (xdoc.Root?.Element(XmlConsts.TIMER_PARAMETER_PROPERTIES) is XElement properties)
            {
                // ParseTimerProperties already reads ChannelCount; the next statement sets it
                // again from the same element with the same fallback of 0.
                timer.TimerProperties = ParseTimerProperties(properties);
                timer.TimerProperties.ChannelCount = properties.Element(XmlConsts.TIMER_PROPERTIES_PARAMETER_CHANNELS) is XElement ch
                    ? Convert.ToInt32(ch.Value) : 0;
            }
            else
            {
                // Without a properties element, the defaults from DataHelper are used, so
                // CreateDefaultTimerSettings below sees the default channel count.
                timer.TimerProperties = DataHelper.DefaultTimerProperties();
            }

            // The fallback name combines a fixed prefix, the timer type name and the serial
            // number, so it relies on both having been read above. With an empty type name and
            // serial "123", it is the prefix, a space and "123".
            timer.Name = xdoc.Root?.Element(XmlConsts.TIMER_PARAMETER_NAME) is XElement nm
                ? nm.Value : $"Talento{timer.TimerProperties.TimerTypeName} {timer.SerialNumber}";

            // Settings are looked up under the current name, then under the deprecated name. Only
            // when both are missing are default settings built from the channel count.
            if (xdoc.Root?.Element(XmlConsts.TIMER_PARAMETER_SETTINGS) is XElement settings)
            {
                timer.TimerSettings = ParseTimerSettings(settings);
            }
            else
            {
                // deprecated ...
                var settingsDeprecated = xdoc.Root?.Element(XmlConsts.TIMER_PARAMETER_SETTINGS_DEPRECATED);

                if (settingsDeprecated != null)
                {
                    timer.TimerSettings = ParseTimerSettings(settingsDeprecated);
                }
                else
                {
                    CreateDefaultTimerSettings(timer);
                }
                // ... deprecated
            }

            // A present switching-programs element, even an empty one, gives a TimerProgram. A
            // missing one leaves TimerProgram as the new Timer set it.
            var program = xdoc.Root?.Element(XmlConsts.TIMER_PARAMETER_SWITCHING_PROGRAMS);

            if (program != null)
            {
                // Runs last, after TimerID and TimerProperties are final, since both are passed
                // along.
                timer.TimerProgram = ParseTimerProgram(program, timer.TimerID, timer.TimerProperties);
            }

            return timer;
        }

        /// <summary>
        /// Builds one Channel per ChannelCount, with index i and offset 0; a count of 0 or less
        /// gives an empty channel list. UpdateChannels runs after the list is assigned, the same
        /// order ParseTimerSettings uses.
        /// </summary>
        private void CreateDefaultTimerSettings(ITimer timer)
        {
            timer.TimerSettings = new TimerSettings();

            List<string> names = new List<string>();
            var timerChannels = new ObservableCollection<IChannel>();

            for (int i = 0; i < timer.TimerProperties.ChannelCount; i++)
            {
                timerChannels.Add(new Channel(i, 0));
                names.Add(timerChannels.Last().DefaultName);
            }

            timer.TimerSettings.TimerChannels = timerChannels;
            timer.TimerSettings.UpdateChannels();
        }

        /// <summary>
        /// Converts a tick string with long.Parse. Format errors and any other exception, such as
        /// OverflowException for a value beyond the long range, are logged at error level and
        /// turned into 0. A bad tick value therefore never stops a timer load.
        /// </summary>
        private long ParseTicks(string value)
        {
            try
            {
                return long.Parse(value);
            }
            catch (FormatException e)
            {
                Logger.Write(Level.Error, $"{nameof(XMLParser)}->{nameof(ParseTicks)}: {e}");
                return 0;
            }
            catch (Exception e)
            {
                Logger.Write(Level.Error, $"{nameof(XMLParser)}->{nameof(ParseTicks)}: {e}");
                return 0;
            }
        }

        /// <summary>
        /// Returns an empty list for a missing node, so TimerSettings.Extensions is never null
        /// after ParseTimerSettings.
        /// </summary>
        private List<IExtension> ParseExtensions(XElement xmlNode)
        {
            var extensions = new List<IExtension>();

            if (xmlNode == null)
            {
                return extensions;
            }

            foreach (XElement extension in xmlNode.Elements(XmlConsts.EXTENSION_PROPERTY))
            {
                IChannelExtension extObj = ParseChannelExtension(extension);

                if (extObj != null)
                {
                    extensions.Add(extObj);
                }
            }

            return extensions;
        }

        /// <summary>
        /// Builds the extension from its channel list alone. An extension element without a
        /// channels child gives an extension with no channels, through the null handling in
        /// ParseChannels.
        /// </summary>
        private IChannelExtension ParseChannelExtension(XElement xmlNode)
        {
            return new ChannelExtension(ParseChannels(xmlNode.Element(XmlConsts.EXTENSION_PARAMETER_CHANNELS)));
        }

        /// <summary>
        /// Collects each channel child in document order. A missing node gives an empty collection
        /// rather than null.
        /// </summary>
        private ObservableCollection<IChannel> ParseChannels(XElement xmlNode)
        {
            var channels = new ObservableCollection<IChannel>();

            if (xmlNode == null)
            {
                return channels;
            }

            foreach (XElement channel in xmlNode.Elements(XmlConsts.CHANNEL_PROPERTY))
            {
                IChannel chanObj = ParseChannel(channel);

                if (chanObj != null)
                {
                    channels.Add(chanObj);
                }
            }

            return channels;
        }

        /// <summary>
        /// Missing children default to id 0, offset 0, an empty name and counter 0. Id and offset
        /// go through Convert.ToInt16, so values outside -32768 to 32767 throw OverflowException.
        /// </summary>
        private IChannel ParseChannel(XElement xmlNode)
        {
            var id = xmlNode.Element(XmlConsts.CHANNEL_PARAMETER_ID) is XElement idn
                ? Convert.ToInt16(idn.Value) : 0;

            var name = xmlNode.Element(XmlConsts.CHANNEL_PARAMETER_NAME) is XElement nm
                ? nm.Value : string.Empty;

            var channelOffset = xmlNode.Element(XmlConsts.CHANNEL_PARAMETER_OFFSET) is XElement osn
                ? Convert.ToInt16(osn.Value) : 0;

            var serviceHourCounter = xmlNode.Element(XmlConsts.CHANNEL_PARAMETER_NEXT_SERVICE) is XElement shc
                ? (uint)Convert.ToUInt32(shc.Value) : 0;

            var chan = new Channel(id, channelOffset)
            {
                Name = name
            };

            // An empty stored name is replaced by the channel's DefaultName, so a blank name never
            // survives a reload.
            chan.Name = chan.Name.Equals(string.Empty) ? chan.DefaultName : chan.Name;
            chan.ServiceHourCounter = serviceHourCounter;

            return chan;
        }

        /// <summary>
        /// Starts from DataHelper's defaults but overwrites every field read below. A missing
        /// element falls back to 0, false, an empty string, or a DeviceInfo lookup of an empty
        /// string. Only fields not assigned here keep their default values. Booleans use
        /// bool.Parse, which accepts "True" or "true" but throws on anything else.
        /// </summary>
        private TimerProperties ParseTimerProperties(XElement xmlNode)
        {
            TimerProperties properties = DataHelper.DefaultTimerProperties();

            if (xmlNode != null)
            {
                properties.ChannelCount = xmlNode.Element(XmlConsts.TIMER_PROPERTIES_PARAMETER_CHANNELS) is XElement ch
                    ? Convert.ToInt32(ch.Value) : 0;

                properties.AdvancedMode = xmlNode.Element(XmlConsts.TIMER_PROPERTIES_PARAMETER_ADVANCED_MODE) is XElement am
                    && bool.Parse(am.Value);

                properties.MemorySpaces = xmlNode.Element(XmlConsts.TIMER_PROPERTIES_PARAMETER_MEMORY_SPACES) is XElement ms
                    ? Convert.ToInt32(ms.Value) : 0;

                properties.MaxTotalNumberOfPrograms = xmlNode.Element(XmlConsts.TIMER_PROPERTIES_PARAMETER_MAX_PROGRAMS_TOTAL) is XElement mt
                    ? Convert.ToInt32(mt.Value) : 0;

                properties.MaxNumberProgramsWithDate = xmlNode.Element(XmlConsts.TIMER_PROPERTIES_PARAMETER_MAX_PROGRAMS_WITH_DATE) is XElement md
                    ? Convert.ToInt32(md.Value) : 0;

                properties.MaxChannelExtensions = xmlNode.Element(XmlConsts.TIMER_PROPERTIES_PARAMETER_MAX_CHANNEL_EXTENSIONS) is XElement me
                    ? Convert.ToInt32(me.Value) : 0;

                properties.Manufacturer = xmlNode.Element(XmlConsts.TIMER_PROPERTIES_PARAMETER_MANUFACTURER) is XElement mn
                    ? mn.Value : "";

                properties.TimerTypeName = xmlNode.Element(XmlConsts.TIMER_PROPERTIES_PARAMETER_TIMER_TYPE_NAME) is XElement tn
                    ? tn.Value : "";

                properties.OemTimerType = xmlNode.Element(XmlConsts.TIMER_PROPERTIES_PARAMETER_OEM_TIMER_TYPE) is XElement ot
                    ? DeviceInfo.GetOemTimerTypeByString(ot.Value) : DeviceInfo.GetOemTimerTypeByString("");

                properties.OEMVersion = xmlNode.Element(XmlConsts.TIMER_PROPERTIES_PARAMETER_OEM_VERSION) is XElement ov
                    ? DeviceInfo.GetOemVersionByString(ov.Value) : DeviceInfo.GetOemVersionByString("");

                // TimerType is not stored in the XML. It is recomputed from TimerTypeName, so it
                // must be set after that name is read.
                properties.TimerType = DeviceInfo.GetDeviceTypeByString(properties.TimerTypeName);

                properties.Bluetooth = xmlNode.Element(XmlConsts.TIMER_PROPERTIES_PARAMETER_BLUETOOTH) is XElement blue
                    && bool.Parse(blue.Value);

                properties.Astro = xmlNode.Element(XmlConsts.TIMER_PROPERTIES_PARAMETER_ASTRO) is XElement ast
                    && bool.Parse(ast.Value);

                // short.Parse throws on non-numeric text or values outside -32768 to 32767.
                properties.FirmwareVersion = xmlNode.Element(XmlConsts.TIMER_PROPERTIES_PARAMETER_FIRMWARE) is XElement fv
                    ? short.Parse(fv.Value) : (short)0;
            }

            return properties;
        }

        /// <summary>
        /// Returns null for a null node. Otherwise it wraps the parsed switching programs in a new
        /// TimerProgram.
        /// </summary>
        public ITimerProgram ParseTimerProgram(XElement xmlNode, Guid timerId, ITimerProperties timerProperties)
        {
            if (xmlNode == null)
            {
                return null;
            }

            TimerProgram program = new TimerProgram();
            program.SwitchingPrograms = ParseSwitchingPrograms(xmlNode);

            return program;
        }

        /// <summary>
        /// Rebuilds a TimeSpan from hours, minutes and seconds children, each defaulting to 0; a
        /// null element gives a zero span. The TimeSpan constructor carries overflow into the next
        /// unit, so 0 hours and 90 minutes reads as 1:30:00.
        /// </summary>
        private TimeSpan ParseTimeSpan(XElement element)
        {
            if (element == null)
            {
                return new TimeSpan(0, 0, 0);
            }

            var hours = element.Element(XmlConsts.TIMESPAN_PARAMETER_HOURS) is XElement eh ? Convert.ToInt32(eh.Value) : 0;
            var minutes = element.Element(XmlConsts.TIMESPAN_PARAMETER_MINUTES) is XElement em ? Convert.ToInt32(em.Value) : 0;
            var seconds = element.Element(XmlConsts.TIMESPAN_PARAMETER_SECONDS) is XElement es ? Convert.ToInt32(es.Value) : 0;

            return new TimeSpan(hours, minutes, seconds);
        }

        /// <summary>
        /// Always returns an object. A missing element gives a CustomerInfo with its initial
        /// values, and missing children give empty strings.
        /// </summary>
        private ICustomerInfo ParseCustomerInfo(XElement element)
        {
            var customerInfo = new CustomerInfo();

            if (element == null)
                return customerInfo;

            customerInfo.CustomerAddress = element.Element("CustomerAddress") is XElement ca ? ca.Value : "";
            customerInfo.CustomerAdditionalInfo = element.Element("CustomerAdditionalInfo") is XElement ai ? ai.Value : "";
            customerInfo.CustomerNumber = element.Element("CustomerNumber") is XElement cn ? cn.Value : "";
            customerInfo.CustomerName = element.Element("CustomerName") is XElement cm ? cm.Value : "";
            customerInfo.PIN = element.Element("PIN") is XElement pn ? pn.Value : "";

            return customerInfo;
        }

        /// <summary>
        /// Parses the switching-program children in document order. A missing element gives an
        /// empty collection.
        /// </summary>
        private ObservableCollection<ISwitchingProgram> ParseSwitchingPrograms(XElement element)
        {
            var switchingPrograms = new ObservableCollection<ISwitchingProgram>();

            if (element != null)
            {
                foreach (var progItem in element.Elements(XmlConsts.SWITCHING_PROGRAM_PROPERTY))
                {
                    if (progItem != null)
                    {
                        var switchingProgram = ParseSwitchingProgram(progItem);
                        switchingPrograms.Add(switchingProgram);
                    }
                }
            }

            return switchingPrograms;
        }

        /// <summary>
        /// Returns null for a null element. Date ranges are read first, from the current container
        /// name or, only when no current container exists, from the deprecated one.
        /// </summary>
        private SwitchingProgram ParseSwitchingProgram(XElement element)
        {
            if (element == null)
            {
                return null;
            }

            SwitchingProgram switchingProgram = new SwitchingProgram();

            var dateRangesNode = element.Elements(XmlConsts.SWITCHING_PROGRAM_PARAMETER_DATE_RANGES);

            if (!dateRangesNode.Any())
            {
                dateRangesNode = element.Elements(XmlConsts.SWITCHING_PROGRAM_PARAMETER_DATE_RANGES_DEPRECATED);
            }

            // Elements on a sequence collects the date-range children of every matching container,
            // so several containers merge into one list. The result is never null.
            var range = dateRangesNode.Elements(XmlConsts.DATE_RANGE_PROPERTY);
            if (range != null)
            {
                foreach (var rangeProp in range)
                {
                    if (rangeProp != null)
                    {
                        // Missing dates go to XmlHelper.ParseDateTime as null. Each wildcard flag
                        // is true only when present and true, and a missing name gives an empty
                        // string.
                        var dateRange = new DateRange() {
                            EndDate = XmlHelper.ParseDateTime(rangeProp.Element(XmlConsts.DATE_RANGE_PARAMETER_END_DATE)),
                            StartDate = XmlHelper.ParseDateTime(rangeProp.Element(XmlConsts.DATE_RANGE_PARAMETER_START_DATE)),
                            EndMonthIsWildcard = rangeProp.Element(XmlConsts.DATE_RANGE_PARAMETER_END_MONTH_WILDCARD) is XElement em
                                && Convert.ToBoolean(em.Value),
                            EndYearIsWildcard = rangeProp.Element(XmlConsts.DATE_RANGE_PARAMETER_END_YEAR_WILDCARD) is XElement ey
                                && Convert.ToBoolean(ey.Value),
                            StartMonthIsWildcard = rangeProp.Element(XmlConsts.DATE_RANGE_PARAMETER_START_MONTH_WILDCARD) is XElement sm
                                && Convert.ToBoolean(sm.Value),
                            StartYearIsWildcard = rangeProp.Element(XmlConsts.DATE_RANGE_PARAMETER_START_YEAR_WILDCARD) is XElement sy
                                && Convert.ToBoolean(sy.Value),
                            Name = rangeProp.Element(XmlConsts.TIMER_PARAMETER_NAME) is XElement rn
                                ? rn.Value : "",
                        };
                        switchingProgram.DateRanges.Add(dateRange);
                    }
                }
            }

            // Name, priority and year-program flag are read by name, so their order in the XML
            // does not matter.
            switchingProgram.Name = element.Element(XmlConsts.SWITCHING_PROGRAM_PARAMETER_NAME) is XElement nm
                ? nm.Value : "";

            // A missing priority defaults to 1. Convert.ToInt32 throws on present non-numeric
            // text.
            switchingProgram.Priority = element.Element(XmlConsts.SWITCHING_PROGRAM_PARAMETER_PRIORITY) is XElement pr
                ? Convert.ToInt32(pr.Value) : 1;

            switchingProgram.YearProgramType = element.Element(XmlConsts.SWITCHING_PROGRAM_PARAMETER_YEAR_PROGRAM_TYPE) is XElement yp
                && Convert.ToBoolean(yp.Value);

            switchingProgram.TimeCommands = ParseTimeCommands(element.Element(XmlConsts.SWITCHING_PROGRAM_PARAMETER_TIME_COMMANDS));

            return switchingProgram;
        }

        /// <summary>
        /// Fills a TimeCommand only when a type element exists. A command without one comes back
        /// with the values TimeCommand starts with, and all its other children are ignored.
        /// </summary>
        private TimeCommand ParseTimeCommand(XElement element)
        {
            if (element == null)
            {
                return null;
            }

            TimeCommand timeCommand = new TimeCommand();

            if (element.Element(XmlConsts.TIME_COMMAND_PARAMETER_TYPE) is XElement type)
            {
                string typeString = !type.IsEmpty ? type.Value : "";

                // Enum.IsDefined is case-sensitive for strings, so only exact enum names set the
                // type. Other text keeps the initial Type, but the remaining fields are still
                // read.
                if (Enum.IsDefined(typeof(CommandType), typeString))
                {
                    timeCommand.Type = (CommandType)Enum.Parse(typeof(CommandType), typeString, true);
                }

                timeCommand.AstroCorrection = element.Element(XmlConsts.TIME_COMMAND_PARAMETER_ASTRO_CORRECTION) is XElement ac
                    ? Convert.ToInt32(ac.Value) : 0;

                // Duration, pause and time use the nested hours, minutes and seconds layout
                // written by TimeSpanToElement.
                timeCommand.Duration = ParseTimeSpan(element.Element(XmlConsts.TIME_COMMAND_PARAMETER_DURATION));

                timeCommand.Offset = element.Element(XmlConsts.TIME_COMMAND_PARAMETER_OFFSET) is XElement os
                    ? Convert.ToInt32(os.Value) : 0;

                timeCommand.Pause = ParseTimeSpan(element.Element(XmlConsts.TIME_COMMAND_PARAMETER_PAUSE));
                timeCommand.Time = ParseTimeSpan(element.Element(XmlConsts.TIME_COMMAND_PARAMETER_TIME));

                if (element.Element(XmlConsts.TIME_COMMAND_PARAMETER_TIME_TYPE) is XElement tt)
                {
                    string timeTypeString = tt != null ? tt.Value : "";

                    // Uses the same case-sensitive check as the command type; an unmatched name
                    // keeps the initial TimeType.
                    if (Enum.IsDefined(typeof(TimeType), timeTypeString))
                    {
                        timeCommand.TimeType = (TimeType)Enum.Parse(typeof(TimeType), timeTypeString, true);
                    }
                }

                // Weekday names come from every weekdays container. Enum.Parse ignores case here,
                // so "monday" works, but an empty or unknown name throws ArgumentException and
                // ends the parse.
                foreach (var weekDayString in element.Elements(XmlConsts.TIME_COMMAND_PARAMETER_WEEKDAYS)
                    .Elements(XmlConsts.TIME_COMMAND_PARAMETER_WEEKDAY))
                {
                    string weekdayString = !weekDayString.IsEmpty ? weekDayString.Value : "";

                    timeCommand.WeekDays.Add((DayOfWeek)Enum.Parse(typeof(DayOfWeek), weekdayString, true));
                }

                // Each channel reference holds only an id child; a missing id counts as channel 0.
                // Channels are inserted with SortedAdd rather than appended.
                var channels = element.Element(XmlConsts.TIME_COMMAND_PARAMETER_CHANNELS)?.Elements(XmlConsts.CHANNEL_PROPERTY);

                if (channels != null)
                {
                    foreach (var ch in channels)
                    {
                        var channel = ch.Element(XmlConsts.CHANNEL_PARAMETER_ID) is XElement chid
                            ? Convert.ToInt32(chid.Value)
                            : 0;

                        timeCommand.Channels.SortedAdd(channel);
                    }
                }
            }

            return timeCommand;
        }

        /// <summary>
        /// Parses each time-command child in document order and adds the results to a new
        /// collection.
        /// </summary>
        private ObservableCollection<ITimeCommand> ParseTimeCommands(XElement element)
        {
            var timeCommands = new ObservableCollection<ITimeCommand>();

            foreach (var timeCmd in element.Elements(XmlConsts.TIME_COMMAND_PROPERTY))
            {
                if (timeCmd != null)
                {
                    var timecommand = ParseTimeCommand(timeCmd);
                    timeCommands.Add(timecommand);
                }
            }

            return timeCommands;
        }

        /// <summary>
        /// Writes the component parts, not totals. A 90-minute span is stored as days 0, hours 1,
        /// minutes 30, seconds 0.
        /// </summary>
        private XElement TimeSpanToElement(string nodeName, TimeSpan ts)
        {
            return new XElement(nodeName,
                new XElement(XmlConsts.TIMESPAN_PARAMETER_DAYS, ts.Days),
                new XElement(XmlConsts.TIMESPAN_PARAMETER_HOURS, ts.Hours),
                new XElement(XmlConsts.TIMESPAN_PARAMETER_MINUTES, ts.Minutes),
                new XElement(XmlConsts.TIMESPAN_PARAMETER_SECONDS, ts.Seconds));
        }

        /// <summary>
        /// Writes one element per program, in list order; a null list gives an empty container.
        /// Each program's DateRanges is copied into a new List because DateRangeListToXml takes a
        /// List.
        /// </summary>
        private XElement SwitchingProgramsToXml(string nodeName, ObservableCollection<ISwitchingProgram> switchingProgramList)
        {
            var spRoot = new XElement(nodeName);

            if (switchingProgramList != null)
            {
                foreach (var item in switchingProgramList)
                {
                    var root = new XElement(XmlConsts.SWITCHING_PROGRAM_PROPERTY);

                    root.Add(DateRangeListToXml(XmlConsts.SWITCHING_PROGRAM_PARAMETER_DATE_RANGES, new List<DateRange>(item.DateRanges)));
                    root.Add(TimeCommandListToXml(XmlConsts.SWITCHING_PROGRAM_PARAMETER_TIME_COMMANDS, item.TimeCommands));
                    root.Add(new XElement(XmlConsts.SWITCHING_PROGRAM_PARAMETER_NAME, XmlHelper.RemoveInvalidXmlChars(item.Name)));
                    root.Add(new XElement(XmlConsts.SWITCHING_PROGRAM_PARAMETER_PRIORITY, item.Priority));
                    root.Add(new XElement(XmlConsts.SWITCHING_PROGRAM_PARAMETER_YEAR_PROGRAM_TYPE, item.YearProgramType));

                    spRoot.Add(root);
                }
            }

            return spRoot;
        }

        /// <summary>
        /// Writes each range as start and end dates, four wildcard flags and its name, in list
        /// order.
        /// </summary>
        private XElement DateRangeListToXml(string nodename, List<DateRange> rangelist)
        {
            XElement root = new XElement(nodename);

            foreach (DateRange range in rangelist)
            {
                XElement child = new XElement(XmlConsts.DATE_RANGE_PROPERTY);

                child.Add(XmlHelper.DateToElement(XmlConsts.DATE_RANGE_PARAMETER_START_DATE, range.StartDate));
                child.Add(XmlHelper.DateToElement(XmlConsts.DATE_RANGE_PARAMETER_END_DATE, range.EndDate));

                child.Add(new XElement(XmlConsts.DATE_RANGE_PARAMETER_START_YEAR_WILDCARD, range.StartYearIsWildcard));
                child.Add(new XElement(XmlConsts.DATE_RANGE_PARAMETER_START_MONTH_WILDCARD, range.StartMonthIsWildcard));
                child.Add(new XElement(XmlConsts.DATE_RANGE_PARAMETER_END_YEAR_WILDCARD, range.EndYearIsWildcard));
                child.Add(new XElement(XmlConsts.DATE_RANGE_PARAMETER_END_MONTH_WILDCARD, range.EndMonthIsWildcard));

                child.Add(new XElement(XmlConsts.DATE_RANGE_PARAMETER_NAME, XmlHelper.RemoveInvalidXmlChars(range.Name)));

                root.Add(child);
            }

            return root;
        }

        /// <summary>
        /// Writes the ITimeCommand fields in a fixed order: astro correction, channel ids, type,
        /// duration, offset, parameters, pause, time, time type, weekdays. Type and time type are
        /// written by enum name, the form ParseTimeCommand matches exactly.
        /// </summary>
        private XElement TimeCommandListToXml(string nodename, ObservableCollection<ITimeCommand> timecommandList)
        {
            XElement root = new XElement(nodename);

            foreach (ITimeCommand tc in timecommandList)
            {
                XElement child = new XElement(XmlConsts.TIME_COMMAND_PROPERTY);

                child.Add(new XElement(XmlConsts.TIME_COMMAND_PARAMETER_ASTRO_CORRECTION, tc.AstroCorrection));
                child.Add(ChannelIndicesToXml(XmlConsts.TIME_COMMAND_PARAMETER_CHANNELS, tc.Channels));
                child.Add(new XElement(XmlConsts.TIME_COMMAND_PARAMETER_TYPE, tc.Type.ToString()));
                child.Add(TimeSpanToElement(XmlConsts.TIME_COMMAND_PARAMETER_DURATION, tc.Duration));
                child.Add(new XElement(XmlConsts.TIME_COMMAND_PARAMETER_OFFSET, tc.Offset.ToString()));
                child.Add(CommandParameterToXml(XmlConsts.TIME_COMMAND_PARAMETER_PARAMETERS, tc.Parameters));
                child.Add(TimeSpanToElement(XmlConsts.TIME_COMMAND_PARAMETER_PAUSE, tc.Pause));
                child.Add(TimeSpanToElement(XmlConsts.TIME_COMMAND_PARAMETER_TIME, tc.Time));
                child.Add(new XElement(XmlConsts.TIME_COMMAND_PARAMETER_TIME_TYPE, tc.TimeType));
                child.Add(WeekDaysToXml(XmlConsts.TIME_COMMAND_PARAMETER_WEEKDAYS, tc.WeekDays));

                root.Add(child);
            }

            return root;
        }

        /// <summary>
        /// Writes one weekday element per entry, using the DayOfWeek name such as "Monday", which
        /// ParseTimeCommand parses back.
        /// </summary>
        private XElement WeekDaysToXml(string nodename, ObservableCollection<DayOfWeek> list)
        {
            XElement weekdays = new XElement(nodename);

            foreach (var item in list)
            {
                weekdays.Add(new XElement(XmlConsts.TIME_COMMAND_PARAMETER_WEEKDAY, item.ToString()));
            }

            return weekdays;
        }

        /// <summary>
        /// Wraps each channel index in a channel element holding only an id. That is the shape
        /// ParseTimeCommand reads, and it matches the full channel layout's id child.
        /// </summary>
        private XElement ChannelIndicesToXml(string nodename, ObservableCollection<int> channellist)
        {
            XElement root = new XElement(nodename);

            foreach (var channel in channellist)
            {
                XElement el = new XElement(XmlConsts.CHANNEL_PROPERTY);
                el.Add(new XElement(XmlConsts.CHANNEL_PARAMETER_ID, channel));
                root.Add(el);
            }

            return root;
        }

        /// <summary>
        /// A null or empty list gives an empty container. A null entry becomes an empty channel
        /// element, which ParseChannel reads back as channel 0 with its default name.
        /// </summary>
        private XElement ChannelsToXml(string nodename, ObservableCollection<IChannel> channels)
        {
            XElement root = new XElement(nodename);

            if (channels == null || channels.Count == 0)
            {
                return root;
            }

            foreach (IChannel channel in channels)
            {
                XElement el = ChannelToXml(channel);
                root.Add(el);
            }

            return root;
        }

        /// <summary>
        /// Writes each parameter through its ToString, one element per entry, in list order.
        /// </summary>
        private XElement CommandParameterToXml(string nodename, List<CommandParameter> commandParameter)
        {
            XElement root = new XElement(nodename);

            foreach (CommandParameter item in commandParameter)
            {
                XElement el = new XElement(XmlConsts.PARAMETER_PARAMETER_COMMAND, item.ToString());
                root.Add(el);
            }

            return root;
        }
        #endregion
    }
}
