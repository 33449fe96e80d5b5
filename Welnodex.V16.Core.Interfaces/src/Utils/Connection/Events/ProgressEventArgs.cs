using System;

namespace Welnodex.V16.Core.Interfaces.Utils.Connection.Events
{
    /// <summary>
    /// Progress event arguments.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        #region Public Properties

        /// <summary>
        /// Gets the total write command count.
        /// </summary>
        /// <value>The total write command count.</value>
        public int TotalWriteCommandCount { get; }

        /// <summary>
        /// Gets the written commands count.
        /// </summary>
        /// <value>The written commands count.</value>
        public int WrittenCommandsCount { get; }

        #endregion

        #region Contructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ProgressEventArgs"/> class.
        /// </summary>
        /// <param name="totalWriteCommandCount">Total write command count.</param>
        /// <param name="writtenCommandsCount">Written commands count.</param>
        public ProgressEventArgs(int totalWriteCommandCount, int writtenCommandsCount)
        {
            // Progress is written / total, for example 3 of 12 commands is 25 %; a zero total must
            // be handled before dividing.
            TotalWriteCommandCount = totalWriteCommandCount;
            WrittenCommandsCount = writtenCommandsCount;
        }

        #endregion
    }
}
