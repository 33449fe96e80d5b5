using System;
using Welnodex.V16.Core.Interfaces.Devices;

namespace Welnodex.V16.Core.Interfaces.Utils.Connection.Events
{
    /// <summary>
    /// LAN gateway discovered event args.
    /// </summary>
    public class LanGatewayDiscoveredEventArgs : EventArgs
    {
        #region Public Properties

        /// <summary>
        /// Gets the LAN gateway.
        /// </summary>
        /// <value>The LAN gateway.</value>
        public ILanGateway LanGateway { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Welnodex.V16.Core.Interfaces.Utils.Connection.Events.LanGatewayDiscoveredEventArgs"/> class.
        /// </summary>
        /// <param name="lanGateway">LAN gateway.</param>
        public LanGatewayDiscoveredEventArgs(ILanGateway lanGateway)
        {
            // Raised once per gateway found; the same gateway may arrive again, and nothing here
            // removes duplicates.
            LanGateway = lanGateway;
        }

        #endregion
    }
}
