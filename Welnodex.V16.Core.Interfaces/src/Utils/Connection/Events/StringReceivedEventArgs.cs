using System;

namespace Welnodex.V16.Core.Interfaces.Utils.Connection.Events
{
    /// <summary>
    /// String received event args.
    /// </summary>
    public class StringReceivedEventArgs : EventArgs
    {
        #region Public Properties

        /// <summary>
        /// Gets the messages.
        /// </summary>
        /// <value>The messages.</value>
        public string[] Messages { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Welnodex.V16.Core.Interfaces.Utils.Connection.Events.StringReceivedEventArgs"/> class.
        /// </summary>
        /// <param name="messages">Messages.</param>
        public StringReceivedEventArgs(string[] messages)
        {
            // Array is kept by reference and may be empty; nothing here checks for null.
            Messages = messages;
        }

        #endregion
    }
}
