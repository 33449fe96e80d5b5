using Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols;

namespace Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE
{
    /// <summary>
    /// Holds the one timer protocol and the one channel extension protocol every connection uses.
    /// The vendor UUID prefix and postfix appear nowhere in the code, so one fixed value is taken
    /// here: every characteristic and service UUID is "{prefix}{4 hex digits of the type}-{postfix}".
    /// </summary>
    public static class ConnectionProtocolManager
    {
        #region Constants

        private const string CHARACTERISTIC_PREFIX = "5c3a";
        private const string CHARACTERISTIC_POSTFIX = "6e1d-4b2f-9a70-3c8e51d2f40b";

        #endregion

        #region Properties

        public static TimerConnectionProtocol TimerProtocol { get; } =
            new TimerConnectionProtocol(CHARACTERISTIC_PREFIX, CHARACTERISTIC_POSTFIX);

        public static ChannelExtensionConnectionProtocol ChannelExtensionProtocol { get; } =
            new ChannelExtensionConnectionProtocol(CHARACTERISTIC_PREFIX, CHARACTERISTIC_POSTFIX);

        #endregion
    }
}
