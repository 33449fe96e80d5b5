/*
 * Event data with a LAN gateway's Guid and its last sync time, both set once in the constructor.
 */
using System;

namespace Welnodex.V16.Core.Interfaces.Utils.Connection.Events
{
    public class LanGatewayNotSyncEventArgs : EventArgs
    {
        public LanGatewayNotSyncEventArgs(Guid lanGatewayId, DateTime lastSync)
        {

            LanGatewayId = lanGatewayId;
            _lastSync = lastSync;
        }
        public Guid LanGatewayId { get; }
        public DateTime LastSync => _lastSync;
        private DateTime _lastSync;
    }
}
