using System.ComponentModel;

namespace Welnodex.V16.Windows.MessageService.Messaging
{
    /// <summary>
    /// Receives the start-up steps of the program; the splash screen shows the latest one.
    /// </summary>
    public class MessageListener : INotifyPropertyChanged
    {
        #region Private Fields

        private static MessageListener _instance;
        private string _message;

        #endregion

        #region Public Properties

        /// <summary>
        /// Created on first access and kept for the rest of the process; the constructor is
        /// private, so callers go through this.
        /// </summary>
        public static MessageListener Instance => _instance ?? (_instance = new MessageListener());

        /// <summary>
        /// The latest start-up step.
        /// </summary>
        public string Message
        {
            get { return _message; }
            private set
            {
                _message = value;
                // Raised on every set, even with the same text, so a repeated step still notifies
                // the splash screen.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Message)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Constructor

        private MessageListener()
        {
        }

        #endregion

        #region Public Methods

        public void ReceiveMessage(string message)
        {
            Message = message;
        }

        #endregion
    }
}
