using System;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;

namespace Welnodex.V16.Core.Interfaces.Utils.Connection.Events
{
    public class TimerSettingsReceivedEventArgs : EventArgs
    {
        #region Public Properties

        public ITimer Timer { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="TimerSettingsReceivedEventArgs"/> class.
        /// </summary>
        /// <param name="timer">Timer.</param>
        public TimerSettingsReceivedEventArgs(ITimer timer)
        {
            // Carries the timer whose settings were read; changes a handler makes go to that same
            // object.
            Timer = timer;
        }

        #endregion
    }
}
