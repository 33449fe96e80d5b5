using System.Windows;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;

namespace Welnodex.V16.Windows.MessageService.Messaging
{
    /// <summary>
    /// Message boxes in the program's look. Message, caption and button texts are resource keys; a
    /// text that is no key is shown as it is.
    /// </summary>
    public static class CustomMessageBox
    {
        #region Public Methods

        /// <summary>
        /// Shows a modal box with the standard buttons of the given kind.
        /// </summary>
        public static MessageBoxResult Show(string message, string caption = "info", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None)
        {
            switch (button)
            {
                case MessageBoxButton.OKCancel:
                    return ShowDialog(message, caption, image, (MessageBoxResult.OK, "ok"), (MessageBoxResult.Cancel, "cancel"));
                case MessageBoxButton.YesNo:
                    return ShowYesNo(message, caption, "yes", "no");
                case MessageBoxButton.YesNoCancel:
                    return ShowYesNoCancel(message, caption, "yes", "no", "cancel");
                default:
                    return ShowOK(message, caption, "ok", image);
            }
        }

        /// <summary>
        /// Shows a modal box with one button.
        /// </summary>
        public static MessageBoxResult ShowOK(string message, string caption, string okText, MessageBoxImage image = MessageBoxImage.None)
        {
            return ShowDialog(message, caption, image, (MessageBoxResult.OK, okText));
        }

        /// <summary>
        /// Asks a question; closing the box answers No.
        /// </summary>
        public static MessageBoxResult ShowYesNo(string message, string caption, string yesText, string noText)
        {
            return ShowDialog(message, caption, MessageBoxImage.Question, (MessageBoxResult.Yes, yesText), (MessageBoxResult.No, noText));
        }

        /// <summary>
        /// Asks a question that can be put off; closing the box answers Cancel.
        /// </summary>
        public static MessageBoxResult ShowYesNoCancel(string message, string caption, string yesText, string noText, string cancelText)
        {
            return ShowDialog(message, caption, MessageBoxImage.Question,
                (MessageBoxResult.Yes, yesText), (MessageBoxResult.No, noText), (MessageBoxResult.Cancel, cancelText));
        }

        /// <summary>
        /// Shows a box without buttons that closes itself after the given milliseconds. The caller
        /// goes on at once.
        /// </summary>
        public static void PopUp(string message, string caption, int milliseconds)
        {
            Application.Current.Dispatcher.Invoke(() =>
                new MessageBoxWindow(Localize(message), Localize(caption), MessageBoxImage.Information).ShowFor(milliseconds));
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// The text of a resource key, or the text itself when it is no key.
        /// </summary>
        internal static string Localize(string text)
        {
            string localized = ResourceManagerService.GetLocalizedString(text);
            return localized == $"[{text}]" ? text : localized;
        }

        #endregion

        #region Private Methods

        private static MessageBoxResult ShowDialog(string message, string caption, MessageBoxImage image, params (MessageBoxResult Result, string Text)[] buttons)
        {
            return Application.Current.Dispatcher.Invoke(() =>
            {
                var window = new MessageBoxWindow(Localize(message), Localize(caption), image);
                foreach (var button in buttons)
                {
                    window.AddButton(button.Result, Localize(button.Text));
                }
                return window.ShowModal();
            });
        }

        #endregion
    }
}
