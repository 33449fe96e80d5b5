/*
 * Holds a copy of a timer's ID, name and status for the group dialogs, together with a settable
 * IsInCurrentGroup flag that backs the selection checkbox.
 */
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Enums;
using System;

namespace Welnodex.V16.Windows.LanGatewayListUI.ViewModels
{
    public class GroupTimer
    {
        #region Constructor

        public GroupTimer(ITimer timer)
        {
            TimerID = timer.TimerID;
            Name = timer.Name;
            TimerStatus = timer.TimerStatus;
        }

        #endregion

        #region Properties

        public bool IsInCurrentGroup { get; set; }

        public Guid TimerID { get; private set; }

        public string Name { get; private set; }

        public TimerStatus TimerStatus { get; private set; }

        #endregion
    }
}
