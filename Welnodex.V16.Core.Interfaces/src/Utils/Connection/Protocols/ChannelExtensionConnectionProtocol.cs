/*
 * Configures the connection protocol for a channel extension. The base class receives the prefix,
 * the postfix and the two fixed config and memory codes. FillCharacteristicList then appends six
 * characteristics, each looked up by type through the base class, to the inherited Characteristics
 * collection.
 */
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Enums;

namespace Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols
{
    /// <summary>
    /// Channel extention connection protocol.
    /// </summary>
    public class ChannelExtensionConnectionProtocol : AConnectionProtocol
    {
        #region Private Strings

        /// <summary>
        /// Passed to the base constructor as the config code; it differs from the timer protocol's
        /// config code, while the memory code is the same.
        /// </summary>
        private const string CONFIG_STRING = "001A";
        private const string MEMORY_STRING = "000A";

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols.ChannelExtensionConnectionProtocol"/> class.
        /// </summary>
        /// <param name="prefix">Prefix.</param>
        /// <param name="postfix">Postfix.</param>
        public ChannelExtensionConnectionProtocol(string prefix, string postfix) : base(prefix, postfix, ChannelExtensionConnectionProtocol.CONFIG_STRING, ChannelExtensionConnectionProtocol.MEMORY_STRING)
        {

        }

        #endregion

        #region Override Functions

        /// <summary>
        /// Fills the characteristic list.
        /// </summary>
        public override void FillCharacteristicList()
        {
            // Only a subset of the timer protocol's characteristics: channel identity, state and
            // name, pin, device id and EEPROM version.
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.ChannelId));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.ChannelState));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.ChannelName));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.Pin));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.DeviceId));
            Characteristics.Add(GetCharacteristicByType(CharacteristicType.VersionEEPROMType));
        }

        #endregion
    }
}
