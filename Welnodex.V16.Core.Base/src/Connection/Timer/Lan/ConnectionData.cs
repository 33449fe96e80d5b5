namespace Welnodex.V16.Core.Base.Connection.Timer.Lan
{
    /// <summary>
    /// Holds the target address and per-request data; each constructor sets only some properties
    /// and leaves the others null.
    /// </summary>
    public class ConnectionData
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ipAddress">ip address</param>
        /// <param name="port">port</param>
        /// <param name="sysId">system id</param>
        /// <param name="content">content</param>
        public ConnectionData(string ipAddress, string port, string sysId, object content)
        {
            IpAddress = ipAddress;
            Port = port;
            SystemId = sysId;
            Content = content;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ipAddress">ip address</param>
        /// <param name="port">port</param>
        /// <param name="content">content</param>
        public ConnectionData(string ipAddress, string port, object content)
        {
            IpAddress = ipAddress;
            Port = port;
            Content = content;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ipAddress">ip address</param>
        /// <param name="port">port</param>
        /// <param name="pin">pin for communication</param>
        public ConnectionData(string ipAddress, string port, string pin = null)
        {
            IpAddress = ipAddress;
            Port = port;
            Pin = pin;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ipAddress">ip address</param>
        /// <param name="port">port</param>
        /// <param name="sysId">system id</param>
        /// <param name="pin">pin for communication</param>
        public ConnectionData(string ipAddress, string port, string sysId, string pin)
        {
            IpAddress = ipAddress;
            Port = port;
            SystemId = sysId;
            Pin = pin;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ipAddress">ip address</param>
        /// <param name="port">port</param>
        /// <param name="sysId">system id</param>
        /// <param name="channelId">channel id</param>
        /// <param name="content">content</param>
        public ConnectionData(string ipAddress, string port, string sysId, string channelId, object content)
        {
            IpAddress = ipAddress;
            Port = port;
            SystemId = sysId;
            ChannelId = channelId;
            Content = content;
        }

        /// <summary>
        /// ip address
        /// </summary>
        public string IpAddress { get; set; }

        /// <summary>
        /// port
        /// </summary>
        public string Port { get; set; }

        /// <summary>
        /// system id
        /// </summary>
        public string SystemId { get; set; }

        /// <summary>
        /// chnnel id
        /// </summary>
        public string ChannelId { get; set; }

        /// <summary>
        /// pin
        /// </summary>
        public string Pin { get; set; }   // pin

        /// <summary>
        /// content
        /// </summary>
        public object Content { get; set; }
    }
}
