using System;
using Welnodex.V16.Core.Interfaces.Enums;

namespace Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols
{
    /// <summary>
    /// Characteristic.
    /// </summary>
    public class Characteristic
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public CharacteristicType Type { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public FirmwareCharacteristicType FirmwareCharacteristicTypes { get; set; }

        /// <summary>
        /// Gets or sets the bytes.
        /// </summary>
        /// <value>The bytes.</value>
        public int Bytes { get; set; }

        /// <summary>
        /// Gets or sets the UUID.
        /// </summary>
        /// <value>The UUID.</value>
        public Guid UUID { get; set; }

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols.Characteristic"/> class.
        /// </summary>
        /// <param name="type">Type.</param>
        public Characteristic(CharacteristicType type)
        {
            // A plain characteristic is marked with FirmwareCharacteristicType.None, so None tells
            // it apart from a firmware characteristic.
            Type = type;
            FirmwareCharacteristicTypes = FirmwareCharacteristicType.None;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols.Characteristic"/> class.
        /// </summary>
        /// <param name="type">Type.</param>
        public Characteristic(FirmwareCharacteristicType type)
        {
            // Type must hold some value, so a firmware characteristic gets AstroCorrection as a
            // filler; check FirmwareCharacteristicTypes before trusting Type, since a real
            // AstroCorrection characteristic has the same Type.
            Type = CharacteristicType.AstroCorrection;
            FirmwareCharacteristicTypes = type;
        }
    }
}
