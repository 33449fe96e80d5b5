using System;

namespace Welnodex.V16.Core.Interfaces.Utils.Connection.Events
{
    public class DeviceOfflineEventArgs : EventArgs
    {
        #region Public Properties

        /// <summary>
        /// Carries only the gateway's Guid, so handlers must look up the gateway themselves.
        /// </summary>
        public Guid LanGatewayId { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Welnodex.V16.Core.Interfaces.Utils.Connection.Events.DeviceOfflineEventArgs"/> class.
        /// </summary>
        /// <param name="lanGatewayid">LAN gateway id.</param>
        public DeviceOfflineEventArgs(Guid lanGatewayid)
        {
            LanGatewayId = lanGatewayid;
        }

        #endregion
    }
}
