/*
 * Configures the connection protocol for the timer itself. The base class gets the prefix, the
 * postfix and the timer's config and memory codes. FillCharacteristicList then appends 26
 * characteristics, each resolved by type through GetCharacteristicByType, to the inherited
 * Characteristics collection. They cover device identity, counters, channels, clock and location
 * settings, pin and language, and a group of package and buffer entries.
 */
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols;

namespace Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols
{
    /// <summary>
    /// Timer connection protocol.
    /// </summary>
    public class TimerConnectionProtocol : AConnectionProtocol
    {
        #region Private Strings

        /// <summary>
        /// Config code handed to the base constructor; it is the only constructor code that differs
        /// from the channel extension protocol's fixed codes.
        /// </summary>
        private const string CONFIG_STRING = "0000";
        private const string MEMORY_STRING = "000A";

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols.TimerConnectionProtocol"/> class.
        /// </summary>
        /// <param name="prefix">Prefix.</param>
        /// <param name="postfix">Postfix.</param>
        public TimerConnectionProtocol(string prefix, string postfix) : base(prefix, postfix, TimerConnectionProtocol.CONFIG_STRING, TimerConnectionProtocol.MEMORY_STRING)
        {

        }

        #endregion

        #region Override Functions

        /// <summary>
        /// Fills the characteristic list.
        /// </summary>
        public override void FillCharacteristicList()
        {
            // Identity and usage come first: name, serial number, display light time and the hour
            // counters, with ChannelId placed before the counters.
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.DeviceName));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.SerialNumber));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.DisplaylightTime));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.ChannelId));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.TotalHourCounter));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.ServiceHourCounterDesiredValue));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.ServiceHourCounterActual));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.ChannelState));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.ChannelName));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.AvailableChannels));
            // Clock and locale settings follow: daylight saving, extensions, time, time zone
            // offset, time format, astro correction, first day of week and GPS.
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.DaylightSavingTime));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.Extensions));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.Time));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.TimeZoneOffset));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.TimeFormat));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.AstroCorrection));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.FirstDayOfWeek));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.Gps));
            // VersionEEPROMType, Pin and DeviceId are also requested by the channel extension
            // protocol, together with ChannelId, ChannelState and ChannelName.
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.VersionEEPROMType));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.Pin));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.Language));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.DeviceId));
            // Direction and the package count, package counter and content buffer entries close
            // the list after the device settings.
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.Direction));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.PackageCount));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.PackageCounter));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.ContentBuffer));
        }

        #endregion
    }
}
