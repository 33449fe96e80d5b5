namespace Welnodex.V16.Core.Interfaces.Utils.Definitions
{
    /// <summary>
    /// Constants shared by the whole application
    /// </summary>
    public static class Const
    {
        #region Container names

        /// <summary>
        /// Name under which the Bluetooth timer connection is registered
        /// </summary>
        public const string BLUETOOTH_TIMER = "bluetooth";

        /// <summary>
        /// Name under which the LAN connection is registered
        /// </summary>
        public const string LAN_TIMER = "lan";

        /// <summary>
        /// Name under which the cloud (IoT) connection is registered
        /// </summary>
        public const string AWS_TIMER = "aws";

        #endregion

        #region Files

        /// <summary>
        /// Extension of the timer, group and LAN gateway files (without dot)
        /// </summary>
        public const string TIMER_FILE_EXTENSION = "tsml";

        #endregion

        #region Bluetooth

        /// <summary>
        /// Time in milliseconds to wait for the answer of a device
        /// </summary>
        public const int RECEIVE_TIMEOUT = 5000;

        /// <summary>
        /// Most channel extensions a timer can have
        /// </summary>
        public const int MAX_CHANNEL_EXTENSIONS = 3;

        /// <summary>
        /// Channels of one channel extension
        /// </summary>
        public const int CHANNEL_EXTENSION_NUMBER_OF_CHANNELS = 2;

        /// <summary>
        /// Channel offset of the first channel extension (behind the timer's own two channels)
        /// </summary>
        public const int CHANNEL_EXTENSION_START_OFFSET = 2;

        /// <summary>
        /// Bytes of one Bluetooth address in the extensions characteristic
        /// </summary>
        public const int CHANNEL_EXTENSION_BLUETOOTH_ADDRESS_SIZE = 6;

        /// <summary>
        /// Bytes of all Bluetooth addresses in the extensions characteristic; the ids follow
        /// </summary>
        public const int CHANNEL_EXTENSION_BLUETOOTH_ADDRESS_BLOCK = MAX_CHANNEL_EXTENSIONS * CHANNEL_EXTENSION_BLUETOOTH_ADDRESS_SIZE;

        /// <summary>
        /// Bytes of one device id in the extensions characteristic
        /// </summary>
        public const int CHANNEL_EXTENSION_BLUETOOTH_UUID_SIZE = 8;

        /// <summary>
        /// Bytes of all device ids in the extensions characteristic
        /// </summary>
        public const int CHANNEL_EXTENSION_BLUETOOTH_UUID_BLOCK = MAX_CHANNEL_EXTENSIONS * CHANNEL_EXTENSION_BLUETOOTH_UUID_SIZE;

        /// <summary>
        /// What the id of a channel extension reads as while it has none (unwritten bytes are
        /// 0xFF)
        /// </summary>
        public const string DEFAULT_CHANNELEXTENSION_NAME = "FFFFFFFF";

        #endregion

        #region Time commands

        /// <summary>
        /// Smallest offset of a time command in minutes
        /// </summary>
        public const int OFFSET_MIN = -120;

        /// <summary>
        /// Largest offset of a time command in minutes
        /// </summary>
        public const int OFFSET_MAX = 120;

        #endregion

        #region LAN gateway

        /// <summary>
        /// System id addressing the LAN gateway itself instead of one of its timers
        /// </summary>
        public const string LAN_GATEWAY = "gateway";

        /// <summary>
        /// System count addressing the LAN gateway itself instead of one of its timers
        /// </summary>
        public const int LANGATEWAY_SYSTEMCOUNT = -1;

        /// <summary>
        /// JSON key of the encrypted PIN
        /// </summary>
        public const string PIN_TAG = "pin";

        /// <summary>
        /// JSON key of the encrypted old PIN when the PIN is changed
        /// </summary>
        public const string OLDPIN_TAG = "old_pin";

        #endregion

        #region Regular expressions

        /// <summary>
        /// IPv4 address, e.g. 192.168.0.10
        /// </summary>
        public const string REGEX_IPV4 = @"^((25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)\.){3}(25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)$";

        /// <summary>
        /// IPv4 address or host name
        /// </summary>
        public const string REGEX_IPV4_OR_HOSTNAME = @"^(((25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)\.){3}(25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)|([a-zA-Z0-9]([a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?)(\.[a-zA-Z0-9]([a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?)*)$";

        /// <summary>
        /// IPv6 address (full or shortened with ::)
        /// </summary>
        public const string REGEX_IPV6 = @"^(([0-9a-fA-F]{1,4}:){7}[0-9a-fA-F]{1,4}|(([0-9a-fA-F]{1,4}:){0,6}[0-9a-fA-F]{1,4})?::(([0-9a-fA-F]{1,4}:){0,6}[0-9a-fA-F]{1,4})?)$";

        /// <summary>
        /// TCP port 0 to 65535
        /// </summary>
        public const string REGEX_PORT = @"^([0-9]{1,4}|[1-5][0-9]{4}|6[0-4][0-9]{3}|65[0-4][0-9]{2}|655[0-2][0-9]|6553[0-5])$";

        /// <summary>
        /// GUID, e.g. 0f8fad5b-d9cb-469f-a165-70867728950e
        /// </summary>
        public const string REGEX_GUID = @"^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$";

        #endregion
    }
}
