using System;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Enums;

namespace Welnodex.V16.Core.Interfaces.Utils.Connection.Events
{
    /// <summary>
    /// Channel state event arguments.
    /// </summary>
    public class ChannelStateEventArgs : EventArgs
    {
        #region Public Properties

        /// <summary>
        /// Gets the new state.
        /// </summary>
        /// <value>The new state.</value>
        public ChannelStateType NewState { get; }

        /// <summary>
        /// Gets the state of the old.
        /// </summary>
        /// <value>The state of the old.</value>
        public ChannelStateType OldState { get;  }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Welnodex.V16.Core.Interfaces.Utils.Connection.Events.ChannelStateEventArgs"/> class.
        /// </summary>
        /// <param name="oldState">Old state.</param>
        /// <param name="newState">New state.</param>
        public ChannelStateEventArgs(ChannelStateType oldState, ChannelStateType newState)
        {
            // Both states are kept so handlers can react to the transition, not just the end
            // state; equal values are not rejected.
            OldState = oldState;
            NewState = newState;
        }

        #endregion
    }
}
