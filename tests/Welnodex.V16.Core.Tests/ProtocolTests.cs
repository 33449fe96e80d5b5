using System;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols;
using Xunit;

namespace Welnodex.V16.Core.Tests
{
    /// <summary>
    /// The timer's Bluetooth protocol table (TimerConnectionProtocol / AConnectionProtocol).
    /// </summary>
    public class ProtocolTests
    {
        private const string Prefix = "5c3a";
        private const string Postfix = "6e1d-4b2f-9a70-3c8e51d2f40b";

        [Fact]
        public void TimerCharacteristicUuidIsPrefixTypeAndPostfixWithItsByteSize()
        {
            var protocol = new TimerConnectionProtocol(Prefix, Postfix);

            var deviceName = protocol.GetCharacteristic(CharacteristicType.DeviceName);
            Assert.Equal(Guid.Parse("5c3a0016-6e1d-4b2f-9a70-3c8e51d2f40b"), deviceName.UUID);
            Assert.Equal(16, deviceName.Bytes);

            var extensions = protocol.GetCharacteristic(CharacteristicType.Extensions);
            Assert.Equal(Guid.Parse("5c3a001c-6e1d-4b2f-9a70-3c8e51d2f40b"), extensions.UUID);
            Assert.Equal(42, extensions.Bytes);

            Assert.Equal(Guid.Parse("5c3a0000-6e1d-4b2f-9a70-3c8e51d2f40b"), protocol.ConfigService);
            Assert.Equal(Guid.Parse("5c3a000a-6e1d-4b2f-9a70-3c8e51d2f40b"), protocol.MemoryService);
            Assert.DoesNotContain(null, protocol.Characteristics);
        }

        [Fact]
        public void CharacteristicMissingFromProtocolThrowsNamingTheProtocol()
        {
            var protocol = new ChannelExtensionConnectionProtocol(Prefix, Postfix);

            Assert.Equal(Guid.Parse("5c3a001a-6e1d-4b2f-9a70-3c8e51d2f40b"), protocol.ConfigService);
            var ex = Assert.Throws<Exception>(() => protocol.GetCharacteristic(CharacteristicType.PackageCount));
            Assert.Contains(nameof(ChannelExtensionConnectionProtocol), ex.Message);
        }

        [Fact]
        public void DfuCharacteristicsLieInTheFirmwareUpdateServiceAndAreNotInTheTimerTable()
        {
            var dfu = new[] { AConnectionProtocol.DFUControlPoint, AConnectionProtocol.DFUPacket, AConnectionProtocol.DFUVersion, AConnectionProtocol.TimerType };

            foreach (var characteristic in dfu)
            {
                // The 16-bit part of the UUID is the enum value written as digits, e.g. 1531.
                Assert.Equal(((int)characteristic.FirmwareCharacteristicTypes).ToString(), characteristic.UUID.ToString().Substring(4, 4));
                Assert.Equal(AConnectionProtocol.FirmwareUpdateService.ToString().Substring(8), characteristic.UUID.ToString().Substring(8));
                Assert.Equal(16, characteristic.Bytes);
            }

            var protocol = new TimerConnectionProtocol(Prefix, Postfix);
            Assert.Null(protocol.GetCharacteristic(FirmwareCharacteristicType.DFUControlPoint));
        }
    }
}
