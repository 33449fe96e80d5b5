using Welnodex.V16.Core.Base;
using Welnodex.V16.Core.Base.Connection.Timer.Manager;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Enums;
using System.Collections.Generic;

namespace Welnodex.V16.Core.Services
{
    /// <summary>
    /// The timer and its channel extensions whose firmware is older than the newest one on the
    /// firmware server (ApplicationContext's firmware infos).
    /// </summary>
    public class FirmwareDevices : IFirmwareDevices
    {
        #region Constructor
        /// <summary>
        /// The parameter name "timer" is the one the view models override when they resolve this
        /// class from the container.
        /// </summary>
        public FirmwareDevices(ITimer timer)
        {
            OutOfDateDevices = new List<IFirmwareDevice>();
            if (timer == null)
            {
                return;
            }

            ApplicationContext context = ApplicationContext.Instance;
            ITalentoDevice timerDevice = (ITalentoDevice)timer;
            // A timer in its bootloader ("TimerUpdate") has no readable firmware and always needs
            // an update.
            FirmwareInfos timerFirmware = timerDevice.DeviceInfo?.TimerType == TimerType.B10 ? context.FirmwareB10 : context.FirmwareTimer;
            if (timer.IsBootloaderActive || IsOutOfDate(timerDevice, timerFirmware))
            {
                OutOfDateDevices.Add(new FirmwareDevice { TalentoDevice = timerDevice });
            }

            if (timer.TimerSettings?.Extensions != null)
            {
                foreach (IExtension extension in timer.TimerSettings.Extensions)
                {
                    if (IsOutOfDate(extension, context.FirmwareChannelExtensions))
                    {
                        OutOfDateDevices.Add(new FirmwareDevice { TalentoDevice = extension });
                    }
                }
            }
        }
        #endregion

        #region Properties
        public List<IFirmwareDevice> OutOfDateDevices { get; }
        #endregion

        #region Methods
        /// <summary>
        /// The connection manager's firmware check, for a device with known firmware and firmware
        /// infos that hold a version.
        /// </summary>
        private static bool IsOutOfDate(ITalentoDevice device, FirmwareInfos firmwareInfos)
        {
            if (device?.DeviceInfo == null || firmwareInfos == null || firmwareInfos.Versions.Count < 1)
            {
                return false;
            }

            return ConnectionManager.IsFirmwareUpdateNeeded(device.DeviceInfo, firmwareInfos);
        }
        #endregion
    }
}
