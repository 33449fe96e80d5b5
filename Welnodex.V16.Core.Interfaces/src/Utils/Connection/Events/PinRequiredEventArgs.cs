using System;

namespace Welnodex.V16.Core.Interfaces.Utils.Connection.Events
{
    public class PinRequiredEventArgs : EventArgs
    {
        #region Public Properties

        /// <summary>
        /// Settable, unlike most event values here, so a handler can change it after the event is
        /// raised.
        /// </summary>
        public bool IsPinRequired { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="PinRequiredEventArgs"/> class.
        /// </summary>
        /// <param name="isPinRequired">If set to <c>true</c> a pin is required.</param>
        public PinRequiredEventArgs(bool isPinRequired)
        {
            IsPinRequired = isPinRequired;
        }

        #endregion
    }
}
