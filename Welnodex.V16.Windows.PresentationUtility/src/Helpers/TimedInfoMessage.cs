using System;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using Welnodex.V16.Core.Interfaces.Common;

namespace Welnodex.V16.Windows.PresentationUtility.Helpers
{
    /// <summary>
    /// A notification of the shell that removes itself from its list once its time is up.
    /// Created and started on the UI thread, which owns the list.
    /// </summary>
    public class TimedInfoMessage
    {
        #region Private Fields

        private readonly ObservableCollection<TimedInfoMessage> _messages;
        private readonly DispatcherTimer _timer;

        #endregion

        #region Public Properties

        public Level Level { get; }

        public string Message { get; }

        #endregion

        #region Constructor

        /// <param name="level">Level of the notification.</param>
        /// <param name="message">Text shown.</param>
        /// <param name="messages">The list that shows the notification and it removes itself from.</param>
        /// <param name="timeout">Milliseconds the notification stays.</param>
        public TimedInfoMessage(Level level, string message, ObservableCollection<TimedInfoMessage> messages, int timeout)
        {
            Level = level;
            Message = message;
            _messages = messages;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(timeout) };
            _timer.Tick += OnTimeout;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Starts the countdown and returns this message, so it can be added to the list in one go.
        /// </summary>
        public TimedInfoMessage StartTimer()
        {
            _timer.Start();
            return this;
        }

        public override string ToString()
        {
            return Message;
        }

        #endregion

        #region Private Methods

        private void OnTimeout(object sender, EventArgs e)
        {
            _timer.Stop();
            _messages.Remove(this);
        }

        #endregion
    }
}
