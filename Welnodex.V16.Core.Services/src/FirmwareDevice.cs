using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;

namespace Welnodex.V16.Core.Services
{
    /// <summary>
    /// A timer or channel extension whose firmware is to be updated.
    /// </summary>
    public class FirmwareDevice : IFirmwareDevice
    {
        #region Properties
        public ITalentoDevice TalentoDevice { get; set; }

        public bool IsChannelExtension
        {
            get { return TalentoDevice is IChannelExtension; }
        }

        public bool FirmwareUpdateCompleted { get; set; }
        #endregion
    }
}
