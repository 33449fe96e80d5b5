/*
 * Mutable data holder for one Bluetooth LE write: the device address, the service and
 * characteristic to target, the payload bytes and an identifier.
 */
using System;
using Welnodex.V16.Core.Interfaces.Common;

namespace Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE
{
    public class CharacteristicWriteCommand : ICharacteristicWriteCommand
    {
        public string BluetoothAddress { get; set; }
        public Guid ServiceUUID { get; set; }
        public Guid CharacteristicUUID { get; set; }
        public byte[] Data { get; set; }
        public Guid Id { get; set; }
        
        public CharacteristicWriteCommand()
        {
        }
    }
}
