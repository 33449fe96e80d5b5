namespace Welnodex.V16.Core.Interfaces.Utils.Connection
{
    /// <summary>
    /// Outcome of a connection attempt; each constructor sets only the members it takes, so the
    /// others keep their defaults: Message and Result stay null and Successful is false unless
    /// passed.
    /// </summary>
    public class ConnectionResult
    {
        /// <summary>
        /// True if the Connection was successful
        /// </summary>
        public bool Successful { get; set; }

        /// <summary>
        /// Any Error Message
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Additional Result
        /// </summary>
        public object Result { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Welnodex.V16.Core.Interfaces.Utils.Connection.ConnectionResult"/> class.
        /// </summary>
        /// <param name="successful">If set to <c>true</c> successful.</param>
        /// <param name="message">Message.</param>
        public ConnectionResult(bool successful, string message)
        {
            // Result is left null here, so callers using this overload must not expect a payload
            // even when Successful is true.
            Successful = successful;
            Message = message;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Welnodex.V16.Core.Interfaces.Utils.Connection.ConnectionResult"/> class.
        /// </summary>
        /// <param name="successful">If set to <c>true</c> successful.</param>
        /// <param name="result">Result.</param>
        public ConnectionResult(bool successful, object result)
        {
            // Message is left null here, so a failed result built this way carries no error text
            // to show.
            Successful = successful;
            Result = result;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Welnodex.V16.Core.Interfaces.Utils.Connection.ConnectionResult"/> class.
        /// </summary>
        /// <param name="successful">If set to <c>true</c> successful.</param>
        /// <param name="result">Result.</param>
        /// <param name="message">Message.</param>
        public ConnectionResult(bool successful, object result, string message)
        {
            Successful = successful;
            Result = result;
            Message = message;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Welnodex.V16.Core.Interfaces.Utils.Connection.ConnectionResult"/> class.
        /// </summary>
        /// <param name="successful">If set to <c>true</c> successful.</param>
        public ConnectionResult(bool successful)
        {
            // Both Message and Result stay null; only the success flag is carried.
            Successful = successful;
        }
    }
}
