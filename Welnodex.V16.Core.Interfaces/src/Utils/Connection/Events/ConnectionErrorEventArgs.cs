using System;
using Welnodex.V16.Core.Interfaces.Common;

namespace Welnodex.V16.Core.Interfaces.Utils.Connection.Events
{
    /// <summary>
    /// Connection error event arguments.
    /// </summary>
    public class ConnectionErrorEventArgs : EventArgs
    {
        #region Public Properties

        /// <summary>
        /// Gets the message.
        /// </summary>
        /// <value>The message.</value>
        public string Message { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Welnodex.V16.Core.Interfaces.Utils.Connection.Events.ConnectionErrorEventArgs"/> class.
        /// </summary>
        /// <param name="message">Message.</param>
        public ConnectionErrorEventArgs(string message)
        {
            // Message is stored as given and may be null; handlers should not assume text is
            // present.
            Message = message;
        }

        #endregion
    }
}
