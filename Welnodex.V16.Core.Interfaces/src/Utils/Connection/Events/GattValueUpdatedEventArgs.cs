using System;

namespace Welnodex.V16.Core.Interfaces.Utils.Connection.Events
{
    /// <summary>
    /// GATT value updated event arguments.
    /// </summary>
    public class GattValueUpdatedEventArgs : EventArgs
    {
        #region Public Properties

        /// <summary>
        /// Gets the characteristic UUID.
        /// </summary>
        /// <value>The characteristic UUID.</value>
        public Guid CharacteristicUUID { get; }

        /// <summary>
        /// Raw bytes as received, stored without copying; decoding depends on the characteristic
        /// named by CharacteristicUUID.
        /// </summary>
        public byte[] Value { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Welnodex.V16.Core.Interfaces.Utils.Connection.Events.GattValueUpdatedEventArgs"/> class.
        /// </summary>
        /// <param name="characteristicUUID">Characteristic UUID.</param>
        /// <param name="value">Value.</param>
        public GattValueUpdatedEventArgs(Guid characteristicUUID, byte[] value)
        {
            CharacteristicUUID = characteristicUUID;
            Value = value;
        }

        #endregion
    }
}
