/*
 * Plain data holder for a gateway's discovery status, which LanGateway.FromStatus turns into a
 * gateway and ApplyStatus merges in, with Systems supplying connected timers matched by
 * SystemCount.
 */
using System.Collections.Generic;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;

namespace Welnodex.V16.Core.Base
{
    public class LanGatewayStatus : ILanGatewayStatus
    {
        public string Name { get; set; }
        public string MacAddress { get; set; }
        public int RotationCount { get; set; }
        public bool IsPinProtected { get; set; }
        public List<ITimer> Systems { get; set; }
        public string IpAddress { get; set; }
        public string Url { get; set; }
        public string Port { get; set; }
    }
}
