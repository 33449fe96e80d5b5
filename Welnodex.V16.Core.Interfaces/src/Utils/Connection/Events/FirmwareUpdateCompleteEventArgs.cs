using System;

namespace Welnodex.V16.Core.Interfaces.Utils.Connection.Events
{
    public class FirmwareUpdateCompleteEventArgs : EventArgs
    {
        #region Public Properties

        /// <summary>
        /// A single flag; false means the update ended without completing.
        /// </summary>
        public bool IsComplete { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="FirmwareUpdateCompleteEventArgs"/> class.
        /// </summary>
        /// <param name="isComplete">If set to <c>true</c> the update is complete.</param>
        public FirmwareUpdateCompleteEventArgs(bool isComplete)
        {
            IsComplete = isComplete;
        }

        #endregion
    }
}
