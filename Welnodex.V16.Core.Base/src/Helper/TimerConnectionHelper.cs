/*
 * Builds the lists of service identifiers used to recognise devices: timers are matched by the
 * firmware update service or the timer protocol's unregistered vendor ID, and channel extensions
 * by the channel protocol's registered vendor ID. Each call returns a new list, so callers may
 * change it freely.
 */
using System;
using System.Collections.Generic;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols;

namespace Welnodex.V16.Core.Base.Helper
{
    public static class TimerConnectionHelper
    {
        public static List<Guid> GetSupportedDevices(TimerConnectionProtocol timerProtocol, ChannelExtensionConnectionProtocol channelProtocol)
        {
            // Union of the timer and channel-extension lists below.
            return new List<Guid>
            {
                AConnectionProtocol.FirmwareUpdateService,
                timerProtocol.VendorUnregisterd,
                channelProtocol.VendorRegistered,
            };
        }

        public static List<Guid> GetSupportedTimer(TimerConnectionProtocol timerProtocol)
        {
            return new List<Guid>
            {
                AConnectionProtocol.FirmwareUpdateService,
                timerProtocol.VendorUnregisterd,
            };
        }

        public static List<Guid> GetSupportedChannelExtensions(ChannelExtensionConnectionProtocol channelProtocol)
        {
            return new List<Guid>
            {
                channelProtocol.VendorRegistered
            };
        }
    }
}
