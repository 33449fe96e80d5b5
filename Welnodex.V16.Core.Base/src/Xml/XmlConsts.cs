/*
 * Holds the XML element and parameter names for LAN gateways, network configuration, daylight
 * saving, groups, channels, dates, extensions, switching programs, time commands, timers and
 * firmware, grouped by the object they belong to. They are static readonly rather than const, so
 * their values are read at run time and cannot serve as switch case labels or attribute arguments.
 * Several constants share one value, such as "Name", "Offset" and "Channels". XML names are
 * case-sensitive, so each value must match the document exactly.
 */
namespace Welnodex.V16.Core.Base.Xml
{
    public static class XmlConsts
    {
        /// <summary>
        /// The value has upper-case "LAN", so "LanGateway" would be a different XML name.
        /// </summary>
        public static readonly string LANGATEWAY_PROPERTY = "LANGateway";
        public static readonly string LANGATEWAY_PARAMETER_ID = "LANGatewayId";
        /// <summary>
        /// The value "ConnectedToAWS" differs from the constant's wording.
        /// </summary>
        public static readonly string LANGATEWAY_PARAMETER_AWSCONNECTED = "ConnectedToAWS";
        public static readonly string LANGATEWAY_PARAMETER_ISFROMSTATUS = "IsFromStatus";
        /// <summary>
        /// Gateway uses "IsPinProtected", whereas the timer uses "PinProtected" under
        /// TIMER_PARAMETER_PINPROTECTED.
        /// </summary>
        public static readonly string LANGATEWAY_PARAMETER_ISPINPROTECTED = "IsPinProtected";
        public static readonly string LANGATEWAY_PARAMETER_LASTSYNC = "LastSync";
        public static readonly string LANGATEWAY_PARAMETER_SETTINGS = "LANGatewaySettings";
        public static readonly string LANGATEWAY_PARAMETER_PROPERTIES = "LANGatewayProperties";

        //LanGatawyProperties
        public static readonly string LANGATEWAY_CONNECTED_TIMERS_PROPERTY = "ConnectedTimers";

        /// <summary>
        /// The two firmware names differ only in the module prefix, "BleModule" versus "LanModule".
        /// </summary>
        public static readonly string LANGATEWAY_PROPERTIES_PARAMETER_BLEFIRMWARE = "BleModuleFirmware";
        public static readonly string LANGATEWAY_PROPERTIES_PARAMETER_LANFIRMWARE = "LanModuleFirmware";
        public static readonly string LANGATEWAY_PROPERTIES_PARAMETER_AWSALLOWED = "AWSConnectionAllowed";

        //NetConfigProperty
        public static readonly string NETCONFIG_PROPERTY = "NetConfig";
        /// <summary>
        /// "MacAddress" in mixed case is a different XML name from the timer's "MACAddress" in
        /// TIMER_PARAMETER_MAC_ADDRESS.
        /// </summary>
        public static readonly string NETCONFIG_PROPERTY_MACADDRESS = "MacAddress";
        public static readonly string NETCONFIG_PROPERTY_IPV4 = "IPv4";
        public static readonly string NETCONFIG_PROPERTY_IPV6 = "IPv6";

        /// <summary>
        /// These values carry no NetConfig prefix; only the constant names do.
        /// </summary>
        public static readonly string NETCONFIG_PARAMETER_ADDRESS = "Address";
        public static readonly string NETCONFIG_PARAMETER_SUBNET = "Subnet";
        public static readonly string NETCONFIG_PARAMETER_GATEWAY = "Gateway";
        public static readonly string NETCONFIG_PARAMETER_UNICAST = "Unicast";
        public static readonly string NETCONFIG_PARAMETER_MULTICAST = "Multicast";
        public static readonly string NETCONFIG_PARAMETER_DNS = "DNS";
        public static readonly string NETCONFIG_PARAMETER_DHCP = "DHCP";
        public static readonly string NETCONFIG_PARAMETER_SNTP = "SNTP";
        public static readonly string NETCONFIG_PARAMETER_URL = "Url";
        public static readonly string NETCONFIG_PARAMETER_PORT = "Port";

        //DayligtSavingTime

        public static readonly string DAYLIGHT_SAVING_PARAMETER_MODE = "Mode";
        /// <summary>
        /// The summer and winter fixed dates each have their own name.
        /// </summary>
        public static readonly string DAYLIGHT_SAVING_PARAMETER_FIXED_DATE_SUMMER = "FixedDateSummer";
        public static readonly string DAYLIGHT_SAVING_PARAMETER_FIXED_DATE_WINTER = "FixedDateWinter";

        //Group
        public static readonly string GROUP_PROPERTY = "Group";
        public static readonly string GROUP_PARAMETER_ID = "GroupId";

        //Channel
        public static readonly string CHANNEL_PROPERTY = "Channel";
        /// <summary>
        /// Id and name values carry the "Channel" prefix; the offset does not.
        /// </summary>
        public static readonly string CHANNEL_PARAMETER_ID = "ChannelId";
        public static readonly string CHANNEL_PARAMETER_NAME = "ChannelName";
        public static readonly string CHANNEL_PARAMETER_NEXT_SERVICE = "NextService";
        /// <summary>
        /// "Offset" is also the value of EXTENSION_PARAMETER_OFFSET and
        /// TIME_COMMAND_PARAMETER_OFFSET, so the name alone does not tell them apart.
        /// </summary>
        public static readonly string CHANNEL_PARAMETER_OFFSET = "Offset";

        //Date
        public static readonly string DATE_PROPERTY = "Date";
        /// <summary>
        /// The six date components, Year down to Second, are listed alphabetically, not in calendar
        /// order.
        /// </summary>
        public static readonly string DATE_PARAMETER_DAY = "Day";
        public static readonly string DATE_PARAMETER_HOUR = "Hour";
        public static readonly string DATE_PARAMETER_MINUTE = "Minute";
        public static readonly string DATE_PARAMETER_MONTH = "Month";
        public static readonly string DATE_PARAMETER_SECOND = "Second";
        public static readonly string DATE_PARAMETER_YEAR = "Year";

        //DateRange
        public static readonly string DATE_RANGE_PROPERTY = "DateRange";
        /// <summary>
        /// Start and end each have month and year wildcard flags; the day has none.
        /// </summary>
        public static readonly string DATE_RANGE_PARAMETER_END_DATE = "EndDate";
        public static readonly string DATE_RANGE_PARAMETER_END_MONTH_WILDCARD = "EndMonthIsWildcard";
        public static readonly string DATE_RANGE_PARAMETER_END_YEAR_WILDCARD = "EndYearIsWildcard";
        public static readonly string DATE_RANGE_PARAMETER_START_DATE = "StartDate";
        public static readonly string DATE_RANGE_PARAMETER_START_MONTH_WILDCARD = "StartMonthIsWildcard";
        public static readonly string DATE_RANGE_PARAMETER_START_YEAR_WILDCARD = "StartYearIsWildcard";
        /// <summary>
        /// "Name" is shared with SWITCHING_PROGRAM_PARAMETER_NAME and TIMER_PARAMETER_NAME.
        /// </summary>
        public static readonly string DATE_RANGE_PARAMETER_NAME = "Name";

        //Extension
        public static readonly string EXTENSION_PROPERTY = "Extension";
        public static readonly string EXTENSION_PARAMETER_OFFSET = "Offset";
        public static readonly string EXTENSION_PARAMETER_CHANNELS = "ExtensionChannels";

        //GeoPoint
        public static readonly string GEO_POINT_PROPERTY = "Gps";
        public static readonly string GEO_POINT_PARAMETER_LATITUDE = "Latitude";
        public static readonly string GEO_POINT_PARAMETER_LONGITUDE = "Longitude";
        /// <summary>
        /// This is a one-character string, not a char.
        /// </summary>
        public static readonly string GEO_POINT_SEPARATOR = ",";

        //Parameter
        public static readonly string PARAMETER_PROPERTY = "Parameter";
        public static readonly string PARAMETER_PARAMETER_COMMAND = "CommandParameter";

        //SwitchingProgram
        public static readonly string SWITCHING_PROGRAM_PROPERTY = "SwitchingProgram";

        public static readonly string SWITCHING_PROGRAM_PARAMETER_DATE_RANGES = "DateRanges";
        /// <summary>
        /// The value "ActiveIn" is a different word from "DateRanges", not a spelling variant of
        /// it.
        /// </summary>
        public static readonly string SWITCHING_PROGRAM_PARAMETER_DATE_RANGES_DEPRECATED = "ActiveIn";
        public static readonly string SWITCHING_PROGRAM_PARAMETER_NAME = "Name";
        public static readonly string SWITCHING_PROGRAM_PARAMETER_PRIORITY = "Priority";
        public static readonly string SWITCHING_PROGRAM_PARAMETER_TIME_COMMANDS = "TimeCommands";
        public static readonly string SWITCHING_PROGRAM_PARAMETER_YEAR_PROGRAM_TYPE = "YearProgramType";

        //TimeCommand
        public static readonly string TIME_COMMAND_PROPERTY = "TimeCommand";

        public static readonly string TIME_COMMAND_PARAMETER_ASTRO_CORRECTION = "AstroCorrection";
        /// <summary>
        /// "Channels" is also the value of TIMER_PROPERTIES_PARAMETER_CHANNELS and
        /// TIMER_SETTINGS_PARAMETER_CHANNELS_DEPRECATED.
        /// </summary>
        public static readonly string TIME_COMMAND_PARAMETER_CHANNELS = "Channels";
        /// <summary>
        /// The value is "CommandType", not "Type".
        /// </summary>
        public static readonly string TIME_COMMAND_PARAMETER_TYPE = "CommandType";
        public static readonly string TIME_COMMAND_PARAMETER_DURATION = "Duration";
        public static readonly string TIME_COMMAND_PARAMETER_OFFSET = "Offset";
        public static readonly string TIME_COMMAND_PARAMETER_PARAMETERS = "Parameters";
        public static readonly string TIME_COMMAND_PARAMETER_PAUSE = "Pause";
        public static readonly string TIME_COMMAND_PARAMETER_TIME = "Time";
        public static readonly string TIME_COMMAND_PARAMETER_TIME_TYPE = "TimeType";
        /// <summary>
        /// "WeekDay" and "WeekDays" differ only by the trailing s.
        /// </summary>
        public static readonly string TIME_COMMAND_PARAMETER_WEEKDAY = "WeekDay";
        public static readonly string TIME_COMMAND_PARAMETER_WEEKDAYS = "WeekDays";

        //Timer
        public static readonly string TIMER_PROPERTY = "Timer";

        /// <summary>
        /// The value is just "Id", unlike the "TimerId" in TIMER_PARAMETER_ID.
        /// </summary>
        public static readonly string TIMER_PARAMETER_BLE_GUID = "Id";
        public static readonly string TIMER_PARAMETER_ID = "TimerId";
        /// <summary>
        /// "TimerID" differs from TIMER_PARAMETER_ID's "TimerId" only in case, which makes it a
        /// separate XML name.
        /// </summary>
        public static readonly string TIMER_PARAMETER_ID_DEPRECATED = "TimerID";
        /// <summary>
        /// Gives "Extensions". It works because static fields are initialized in textual order and
        /// EXTENSION_PROPERTY comes earlier. Placed above it, EXTENSION_PROPERTY would still be
        /// null, and string.Concat treats null as empty, so the value would be just "s".
        /// </summary>
        public static readonly string TIMER_PARAMETER_EXTENSIONS = string.Concat(EXTENSION_PROPERTY, "s");
        public static readonly string TIMER_PARAMETER_LAST_MODIFIED = "LastModified";
        public static readonly string TIMER_PARAMETER_LAST_TRANSMITTED = "LastTransmitted";
        public static readonly string TIMER_PARAMETER_MAC_ADDRESS = "MACAddress";
        public static readonly string TIMER_PARAMETER_PIN = "Pin";
        public static readonly string TIMER_PARAMETER_NAME = "Name";
        public static readonly string TIMER_PARAMETER_OEM = "OEM";
        public static readonly string TIMER_PARAMETER_PROPERTIES = "TimerProperties";
        public static readonly string TIMER_PARAMETER_SERIAL_NUMBER = "SerialNumber";
        public static readonly string TIMER_PARAMETER_SYSTEMCOUNT = "SystemCount";
        public static readonly string TIMER_PARAMETER_ISFROMSTATUS = "IsFromStatus";
        public static readonly string TIMER_PARAMETER_PINPROTECTED = "PinProtected";
        public static readonly string TIMER_PARAMETER_PINSTORED = "PinStored";
        public static readonly string TIMER_PARAMETER_SETTINGS = "TimerSettings";
        /// <summary>
        /// The value "TimerConfiguration" is a different word from "TimerSettings".
        /// </summary>
        public static readonly string TIMER_PARAMETER_SETTINGS_DEPRECATED = "TimerConfiguration";
        public static readonly string TIMER_PARAMETER_SWITCHING_PROGRAMS = "SwitchingPrograms";
        public static readonly string TIMER_PARAMETER_TEMPLATE = "IsTimerTemplate";

        //TimeProperty
        public static readonly string TIMER_PROPERTIES_PROPERTY = "TimerProperty";

        public static readonly string TIMER_PROPERTIES_PARAMETER_ASTRO = "Astro";
        public static readonly string TIMER_PROPERTIES_PARAMETER_ADVANCED_MODE = "AdvancedMode";
        public static readonly string TIMER_PROPERTIES_PARAMETER_BLUETOOTH = "Bluetooth";
        public static readonly string TIMER_PROPERTIES_PARAMETER_FIRMWARE = "Firmware";
        public static readonly string TIMER_PROPERTIES_PARAMETER_CHANNELS = "Channels";
        public static readonly string TIMER_PROPERTIES_PARAMETER_MAX_CHANNEL_EXTENSIONS = "MaxChannelExtensions";
        public static readonly string TIMER_PROPERTIES_PARAMETER_MAX_PROGRAMS_TOTAL = "MaxTotalNumberOfPrograms";
        public static readonly string TIMER_PROPERTIES_PARAMETER_MAX_PROGRAMS_WITH_DATE = "MaxNumberProgramsWithDate";
        public static readonly string TIMER_PROPERTIES_PARAMETER_MEMORY_SPACES = "MemorySpaces";
        public static readonly string TIMER_PROPERTIES_PARAMETER_TIMER_TYPE_NAME = "TimerTypeName";
        /// <summary>
        /// The value is "OEMTimerType" in upper case, while TIMER_PARAMETER_OEM is just "OEM".
        /// </summary>
        public static readonly string TIMER_PROPERTIES_PARAMETER_OEM_TIMER_TYPE = "OEMTimerType";
        public static readonly string TIMER_PROPERTIES_PARAMETER_MANUFACTURER = "Manufacturer";
        public static readonly string TIMER_PROPERTIES_PARAMETER_OEM_VERSION = "OEMVersion";

        //TimerSetting
        public static readonly string TIMER_SETTINGS_PARAMETER_24_HOUR_MODE = "Time24hMode";

        public static readonly string TIMER_SETTINGS_PARAMETER_ASTRO_ACTIVE = "AstroActive";
        public static readonly string TIMER_SETTINGS_PARAMETER_TIME_SYNC = "TimeSync";
        /// <summary>
        /// "TimerChannels" here, while the _DEPRECATED constant below holds plain "Channels".
        /// </summary>
        public static readonly string TIMER_SETTINGS_PARAMETER_CHANNELS = "TimerChannels";
        public static readonly string TIMER_SETTINGS_PARAMETER_CHANNELS_DEPRECATED = "Channels";
        /// <summary>
        /// Both service hour counter names are kept as _DEPRECATED constants, one per channel and
        /// one without the channel prefix.
        /// </summary>
        public static readonly string TIMER_SETTINGS_PARAMETER_CHANNEL_SERVICE_HOURS_DEPRECATED = "ChannelServiceHourCounter";
        public static readonly string TIMER_SETTINGS_PARAMETER_DAYLIGHT_SAVING_TIME = "DaylightSavingTime";
        public static readonly string TIMER_SETTINGS_PARAMETER_DISPLAY_LIGHT = "DisplayLight";
        public static readonly string TIMER_SETTINGS_PARAMETER_FIRST_DAY_OF_WEEK = "FirstDayOfWeek";
        public static readonly string TIMER_SETTINGS_PARAMETER_HAS_CHANGED = "HasChanged";
        public static readonly string TIMER_SETTINGS_PARAMETER_SERVICE_HOUR_COUNTER_DEPRECATED = "ServiceHourCounter";
        public static readonly string TIMER_SETTINGS_PARAMETER_TIMEZONE = "TimeZone";
        public static readonly string TIMER_SETTINGS_PARAMETER_LANGUAGE = "Language";
        /// <summary>
        /// "Aws" is cased differently from the gateway's "ConnectedToAWS" and
        /// "AWSConnectionAllowed".
        /// </summary>
        public static readonly string TIMER_SETTINGS_PARAMETER_AWS = "Aws";

        //TimeSpann
        public static readonly string TIMESPAN_PROPERTY = "TimeSpan";

        /// <summary>
        /// Days down to Seconds; there is no name for milliseconds.
        /// </summary>
        public static readonly string TIMESPAN_PARAMETER_DAYS = "Days";
        public static readonly string TIMESPAN_PARAMETER_HOURS = "Hours";
        public static readonly string TIMESPAN_PARAMETER_MINUTES = "Minutes";
        public static readonly string TIMESPAN_PARAMETER_SECONDS = "Seconds";

        //FIRMWARE

        public static readonly string FIRMWARE_PARAMETER_SOFTWARE_PART_NUMBER = "softwarePartNumber";
        /// <summary>
        /// The plural-named constant holds "version", while FIRMWARE_PARAMETER_VERSION holds
        /// "SVNnumber".
        /// </summary>
        public static readonly string FIRMWARE_PARAMETER_VERSIONS = "version";
        /// <summary>
        /// The value is "projectName", not "productName".
        /// </summary>
        public static readonly string FIRMWARE_PARAMETER_PRODUCT_NAME = "projectName";
        /// <summary>
        /// The value is "productVariant".
        /// </summary>
        public static readonly string FIRMWARE_PARAMETER_VARIATION = "productVariant";
        public static readonly string FIRMWARE_PARAMETER_VERSION = "SVNnumber";
        /// <summary>
        /// "official_release" and "valid_eeprom_version" use underscores, unlike the camelCase
        /// firmware names around them.
        /// </summary>
        public static readonly string FIRMWARE_PARAMETER_RELEASE_VERSION = "official_release";
        public static readonly string FIRMWARE_PARAMETER_EEPROM_VERSION = "valid_eeprom_version";

        /// <summary>
        /// The only constant here named as an attribute rather than a parameter.
        /// </summary>
        public static readonly string FIRMWARE_ATTRIBUTE_PART_NUMBER = "number";
    }
}
