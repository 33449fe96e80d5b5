/*
 * Checks that a channel extension protocol built from a prefix and postfix puts its config service
 * GUID between them, and that asking it for a characteristic it lacks throws an exception whose
 * message names the protocol class.
 */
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
        public void CharacteristicMissingFromProtocolThrowsNamingTheProtocol()
        {
            var protocol = new ChannelExtensionConnectionProtocol(Prefix, Postfix);

            Assert.Equal(Guid.Parse("5c3a001a-6e1d-4b2f-9a70-3c8e51d2f40b"), protocol.ConfigService);
            // Assert.Throws matches the exact type, so a subclass of Exception thrown here would
            // fail the test.
            var ex = Assert.Throws<Exception>(() => protocol.GetCharacteristic(CharacteristicType.PackageCount));
            Assert.Contains(nameof(ChannelExtensionConnectionProtocol), ex.Message);
        }
    }
}
