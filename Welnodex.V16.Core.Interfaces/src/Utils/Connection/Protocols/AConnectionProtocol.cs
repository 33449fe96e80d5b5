using System;
using Welnodex.V16.Core.Interfaces.Enums;
using System.Collections.Generic;
using System.Linq;
using Welnodex.V16.Core.Interfaces.Common;

namespace Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols
{
    /// <summary>
    /// Connection protocol class
    /// </summary>
    public abstract class AConnectionProtocol : IConnectionProtocol
    {
        /// <summary>
        /// Fills the characteristic list.
        /// </summary>
        public abstract void FillCharacteristicList();

        #region Properties

        /// <summary>
        /// Gets the config service.
        /// </summary>
        /// <value>
        /// The config service.
        /// </value>
        public Guid ConfigService { get; protected set; }
        /// <summary>
        /// Gets the memory service.
        /// </summary>
        /// <value>
        /// The memory service.
        /// </value>
        public Guid MemoryService { get; protected set; }
        /// <summary>
        /// Gets the vendor unregisterd.
        /// </summary>
        /// <value>
        /// The vendor unregisterd.
        /// </value>
        public Guid VendorUnregisterd { get; private set; }
        /// <summary>
        /// Gets the vendor registered.
        /// </summary>
        /// <value>
        /// The vendor registered.
        /// </value>
        public Guid VendorRegistered { get; private set; }
        /// <summary>
        /// Gets the characteristic postfix.
        /// </summary>
        /// <value>
        /// The characteristic postfix.
        /// </value>
        private string CharacteristicPostfix { get; }
        /// <summary>
        /// Gets the characteristic prefix.
        /// </summary>
        /// <value>
        /// The characteristic prefix.
        /// </value>
        private string CharacteristicPrefix { get; }
        /// <summary>
        /// FirmwareUpdateService
        /// </summary>
        public static Guid FirmwareUpdateService = Guid.Parse("00001530-1212-efde-1523-785feabcd123");

        /// <summary>
        /// Gets the characteristics.
        /// </summary>
        /// <value>
        /// The characteristics.
        /// </value>
        public List<Characteristic> Characteristics { get; }

        /// <summary>
        /// Gets the characteristic.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception"></exception>
        public Characteristic GetCharacteristic(CharacteristicType type)
        {
            // Throws rather than returning null when no entry has this type, so a missing
            // characteristic is reported with the protocol class name.
            if (!Characteristics.Any(x => x.Type.Equals(type))) throw new Exception($"{nameof(AConnectionProtocol)}->{nameof(GetCharacteristic)}: Unknown Characteristic Type '{type}' in ConnectionProtocol '{GetType().Name}'");

            // If several entries share the type, the first one in list order wins.
            return Characteristics.FirstOrDefault(x => x.Type == type);
        }

        /// <summary>
        /// Gets the characteristic.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public Characteristic GetCharacteristic(FirmwareCharacteristicType type)
        {
            // Unlike the other overload this returns null when nothing matches. Only
            // Characteristics is searched, so the static DFU entries are found only if they have
            // been added to that list.
            return Characteristics.FirstOrDefault(x => x.FirmwareCharacteristicTypes == type);
        }

        #region Characteristics

        /// <summary>
        /// DFUControlPoint
        /// </summary>
        public static Characteristic DFUControlPoint = new Characteristic(FirmwareCharacteristicType.DFUControlPoint) { Bytes = 16, UUID = Guid.Parse("00001531-1212-efde-1523-785feabcd123") };
        /// <summary>
        /// DFUPacket
        /// </summary>
        public static Characteristic DFUPacket = new Characteristic(FirmwareCharacteristicType.DFUPacket) { Bytes = 16, UUID = Guid.Parse("00001532-1212-efde-1523-785feabcd123") };
        /// <summary>
        /// DFUVersion
        /// </summary>
        public static Characteristic DFUVersion = new Characteristic(FirmwareCharacteristicType.DFUVersion) { Bytes = 16, UUID = Guid.Parse("00001534-1212-efde-1523-785feabcd123") };
        /// <summary>
        /// TimerType
        /// </summary>
        public static Characteristic TimerType = new Characteristic(FirmwareCharacteristicType.TimerType) { Bytes = 16, UUID = Guid.Parse("00001536-1212-efde-1523-785feabcd123") };

        #endregion

        #endregion

        /// <summary>
        /// Information about how many bytes one specific characteristic contains.
        /// </summary>
        public static Dictionary<CharacteristicType, int> CharacteristicByteSize = GetCharacteristicByteSizes();

        #region Global constants

        /// <summary>
        /// constant direction read
        /// </summary>
        public static readonly byte DirectionRead = 0;
        /// <summary>
        /// constant direction write
        /// </summary>
        public static readonly byte DirectionWrite = 1;
        /// <summary>
        /// constant program header type
        /// </summary>
        public static readonly byte ProgramHeaderType = 0;
        /// <summary>
        /// constant daterange type
        /// </summary>
        public static readonly byte DateRangeType = 4;
        /// <summary>
        /// constant timecommand type
        /// </summary>
        public static readonly byte TimeCommandType = 8;
        /// <summary>
        /// constant channelname type
        /// </summary>
        public static readonly byte ChannelNameType = 12;
        /// <summary>
        /// constant wildcard value
        /// </summary>
        public static readonly byte WildcardValue = 0xFF;
        /// <summary>
        /// constant date range year offset of 1900
        /// </summary>
        public static readonly int DateRangeYearOffset = 1900;
        /// <summary>
        /// constant length of program names
        /// </summary>
        public static readonly int ProgramHeaderNameLength = 11;
        /// <summary>
        /// channels can have a name with 10 chars and an ending
        /// </summary>
        public static readonly int ChannelNameLength = 11;
        /// <summary>
        /// constant device name length
        /// </summary>
        public static readonly int DeviceNameLength = 16;
        /// <summary>
        /// pin required
        /// </summary>
        public static readonly byte PinRequired = 85;
        /// <summary>
        /// pin success
        /// </summary>
        public static readonly byte PinSuccessful = 1;
        /// <summary>
        /// pin fail
        /// </summary>
        public static readonly byte PinFailed = 0;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="AConnectionProtocol"/> class.
        /// </summary>
        /// <param name="prefix">The prefix.</param>
        /// <param name="postfix">The postfix.</param>
        /// <param name="configString">The configString.</param>
        /// <param name="memoryString">The memoryString.</param>
        protected AConnectionProtocol(string prefix, string postfix, string configString,string memoryString)
        {
            // Prefix and postfix must be set before any GetGuidByString call below, because that
            // method builds every GUID from them.
            CharacteristicPrefix = prefix;
            CharacteristicPostfix = postfix;
            ConfigService = GetGuidByString(configString);
            MemoryService = GetGuidByString(memoryString);
            // Derived from the enum values through the same prefix/postfix scheme as the other
            // characteristics.
            VendorUnregisterd = GetGuidByType(CharacteristicType.VendorUnregistered);
            VendorRegistered = GetGuidByType(CharacteristicType.VendorRegistered);
            // The list is created before FillCharacteristicList so the override starts with an
            // empty list. That override is a virtual call from the base constructor, so it runs
            // before the derived constructor body.
            Characteristics = new List<Characteristic>();
            FillCharacteristicList();
        }
        #region Helper
        /// <summary>
        /// Gets the characteristic byte sizes.
        /// </summary>
        /// <returns></returns>
        private static Dictionary<CharacteristicType, int> GetCharacteristicByteSizes()
        {
            // Sizes in bytes per characteristic type. A type left out here makes
            // GetCharacteristicByType return null.
            return new Dictionary<CharacteristicType, int>()
            {
                {CharacteristicType.DeviceName, 16},
                {CharacteristicType.SerialNumber, 9},
                {CharacteristicType.DisplaylightTime, 1},
                {CharacteristicType.UsedMemory, 4},
                {CharacteristicType.ChannelId, 1},
                {CharacteristicType.TotalHourCounter, 4},
                {CharacteristicType.ServiceHourCounterDesiredValue, 4},
                {CharacteristicType.ServiceHourCounterActual, 4},
                {CharacteristicType.ChannelState, 1},
                {CharacteristicType.ChannelName, 11},
                {CharacteristicType.DaylightSavingTime, 5},
                {CharacteristicType.Extensions, 42},
                {CharacteristicType.Time, 4},
                {CharacteristicType.TimeZoneOffset, 4},
                {CharacteristicType.TimeFormat, 1},
                {CharacteristicType.FirstDayOfWeek, 1},
                {CharacteristicType.Gps, 4},
                {CharacteristicType.VersionEEPROMType, 12},
                {CharacteristicType.Pin, 4},
                {CharacteristicType.Language, 1},
                {CharacteristicType.AvailableChannels, 1},
                {CharacteristicType.Direction, 1},
                {CharacteristicType.PackageCount, 2},
                {CharacteristicType.PackageCounter, 2},
                {CharacteristicType.ContentBuffer, 14},
                {CharacteristicType.DeviceId, 8},
                {CharacteristicType.AstroCorrection, 1},
            };
        }

        private void FillDfuCharacteristicsList()
        {
        }

        /// <summary>
        /// Maps the enum value to its hex suffix, then to a full GUID.
        /// </summary>
        private Guid GetGuidByType(CharacteristicType type)
        {
            return GetGuidByString(GetCharacteristicUUIDByType(type));
        }

        /// <summary>
        /// Gets the unique identifier by.
        /// </summary>
        /// <param name="str">The string.</param>
        /// <returns></returns>
        protected Guid GetGuidByString(string str)
        {
            // The joined text must be a form Guid.Parse accepts, or it throws FormatException. The
            // constructor calls this, so a bad prefix, postfix or service string makes
            // construction fail.
            return Guid.Parse(CharacteristicPrefix + str + "-" + CharacteristicPostfix);
        }

        /// <summary>
        /// Gets the characteristic by type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        protected Characteristic GetCharacteristicByType(CharacteristicType type)
        {
            try
            {
                // A type missing from CharacteristicByteSize (KeyNotFoundException) or an
                // unparsable GUID is caught below. The caller then gets null instead of an
                // exception.
                return new Characteristic(type) { Bytes = CharacteristicByteSize[type], UUID = GetGuidByType(type) };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the characteristic UUID by type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        private string GetCharacteristicUUIDByType(CharacteristicType type)
        {
            // For an int-backed enum, "X" gives eight hex digits and this keeps the last four. For
            // example, 0x00012A3F gives "00012A3F" and then "2A3F". A shorter hex string makes
            // Substring throw ArgumentOutOfRangeException.
            return type.ToString("X").Substring(4);
        }
        #endregion
    }
}
