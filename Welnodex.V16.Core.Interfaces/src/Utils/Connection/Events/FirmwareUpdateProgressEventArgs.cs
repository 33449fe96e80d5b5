/*
 * Reports one step of a firmware update: how many bytes are confirmed out of the total size, a
 * status message, and whether the update has stopped. Every value is fixed at construction.
 */
using System;

namespace Welnodex.V16.Core.Interfaces.Utils.Connection.Events
{
    public class FirmwareUpdateProgressEventArgs : EventArgs
    {
        #region Private Variables

        /// <summary>
        /// Backing field exposed read-only by TotalFirmwareSize; only the constructor writes it.
        /// </summary>
        private int _totalFirmwareSize;
        private bool _updateStopped;

        #endregion

        #region Public Properties

        /// <summary>
        /// Not checked against TotalFirmwareSize, so a handler computing a ratio, e.g. 512 of 2048
        /// = 25%, must guard a zero total itself.
        /// </summary>
        public int ConfirmedBytes { get;  }
        public int TotalFirmwareSize { get => _totalFirmwareSize; }
        public string Message { get; }
        public bool UpdateStopped { get => _updateStopped; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="FirmwareUpdateProgressEventArgs"/> class.
        /// </summary>
        /// <param name="confirmedBytes">Confirmed Bytes.</param>
        /// <param name="totalFirmwareSize">Total firmware size.</param>
        /// <param name="message">Message.</param>
        public FirmwareUpdateProgressEventArgs(int confirmedBytes, int totalFirmwareSize, string message, bool updateStopped)
        {
            ConfirmedBytes = confirmedBytes;
            _totalFirmwareSize = totalFirmwareSize;
            Message = message;
            _updateStopped = updateStopped;
        }

        #endregion
    }
}
