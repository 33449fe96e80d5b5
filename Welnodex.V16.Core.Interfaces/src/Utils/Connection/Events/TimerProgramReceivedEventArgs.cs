using System;
using Welnodex.V16.Core.Interfaces.Common;

namespace Welnodex.V16.Core.Interfaces.Utils.Connection.Events
{
    /// <summary>
    /// Timer program received event arguments.
    /// </summary>
    public class TimerProgramReceivedEventArgs : EventArgs
    {
        #region Public Properties

        /// <summary>
        /// Gets the timer program.
        /// </summary>
        /// <value>The timer program.</value>
        public ITimerProgram TimerProgram { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Welnodex.V16.Core.Interfaces.Utils.Connection.Events.TimerProgramReceivedEventArgs"/> class.
        /// </summary>
        /// <param name="timerProgram">Timer program.</param>
        public TimerProgramReceivedEventArgs(ITimerProgram timerProgram)
        {
            // Carries the program as received; the reference is shared, not copied.
            TimerProgram = timerProgram;
        }

        #endregion
    }
}
