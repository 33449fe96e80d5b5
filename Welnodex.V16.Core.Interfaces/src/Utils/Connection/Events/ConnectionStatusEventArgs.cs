using System;
using Welnodex.V16.Core.Interfaces.Common;

namespace Welnodex.V16.Core.Interfaces.Utils.Connection.Events
{
    /// <summary>
    /// Connection status event arguments.
    /// </summary>
    public class ConnectionStatusEventArgs : EventArgs
    {
        #region Public Properties

        /// <summary>
        /// Gets the level.
        /// </summary>
        /// <value>The level.</value>
        public Level Level { get; }

        /// <summary>
        /// Gets the messages.
        /// </summary>
        /// <value>The messages.</value>
        public string[] Messages { get; }

        /// <summary>
        /// Gets the name of the device.
        /// </summary>
        /// <value>The name of the device.</value>
        public string DeviceName { get; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="T:Welnodex.V16.Core.Interfaces.Utils.Connection.Events.ConnectionStatusEventArgs"/> is localize.
        /// </summary>
        /// <value><c>true</c> if localize; otherwise, <c>false</c>.</value>
        public bool Localize { get; }
        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Welnodex.V16.Core.Interfaces.Utils.Connection.Events.ConnectionStatusEventArgs"/> class.
        /// </summary>
        /// <param name="level">Level.</param>
        /// <param name="messages">Messages.</param>
        public ConnectionStatusEventArgs(Level level, string deviceName, string[] messages, bool localize = false)
        {
            // Messages is kept as the caller's array, so later changes to that array show through
            // here.
            Level = level;
            DeviceName = deviceName;
            Messages = messages;
            // Localize defaults to false, so messages are shown as raw text unless the caller asks
            // for them to be localized.
            Localize = localize;
        }

        #endregion
    }
}
