using System;
using Welnodex.V16.Core.Interfaces.Devices;

namespace Welnodex.V16.Core.Interfaces.Utils.Connection.Events
{
    /// <summary>
    /// Add successful event arguments.
    /// </summary>
    public class AddSuccessfulEventArgs : EventArgs
    {
        #region Public Properties

        /// <summary>
        /// Gets the LAN gateway.
        /// </summary>
        /// <value>The LAN gateway.</value>
        public ILanGateway LanGateway { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Welnodex.V16.Core.Interfaces.Utils.Connection.Events.AddSuccessfulEventArgs"/> class.
        /// </summary>
        /// <param name="lanGateway">LAN gateway.</param>
        public AddSuccessfulEventArgs(ILanGateway lanGateway)
        {
            // Raised with the gateway that was added; the reference is stored as given, not
            // copied.
            LanGateway = lanGateway;
        }

        #endregion
    }
}
