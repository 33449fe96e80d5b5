using System;

namespace Welnodex.V16.Core.Interfaces.Utils.Connection.Events
{
    /// <summary>
    /// Transmission event args.
    /// </summary>
    public class TransmissionEventArgs : EventArgs
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the name of the timer.
        /// </summary>
        /// <value>The name of the timer.</value>
        public string TimerName { get ; set ; }
		/// <summary>
		/// Gets or sets the name of the gateway.
		/// </summary>
		/// <value>The name of the gateway.</value>
		public string GatewayName { get ; set ; }
        /// <summary>
        /// Gets the message.
        /// </summary>
        /// <value>The message.</value>
        public string Message { get; set; }

        /// <summary>
        /// When true, Message should be translated before display; otherwise it is shown as it
        /// stands.
        /// </summary>
        public bool Translate { get; set; }

        public bool Successful { get; set; }

        /// <summary>
        /// Every value is settable, so a handler can change what later handlers see.
        /// </summary>
        public int TranmissionCount { get; set; }
        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Welnodex.V16.Core.Interfaces.Utils.Connection.Events.TransmissionEventArgs"/> class.
        /// </summary>
        /// <param name="message">Message.</param>
        public TransmissionEventArgs(string name, string gatewayName, string message, bool translate, bool successful, int transmissionCount)
        {
            TimerName = name;
			GatewayName = gatewayName;
            Message = message;
            Translate = translate;
            Successful = successful;
            TranmissionCount = transmissionCount;
        }

        #endregion
    }
}
