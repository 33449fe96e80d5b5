using System;
using System.Linq;
using System.Windows;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Utils.Logging;

namespace Welnodex.V16.Windows.MessageService.Messaging
{
    /// <summary>
    /// Logs messages and shows them to the user in a message box. Messages may be resource keys;
    /// a text that is no key is shown as it is.
    /// </summary>
    public static class Messenger
    {
        /// <summary>
        /// Logs the message (with the exception, if any) and, unless showMessage is false, shows it.
        /// </summary>
        public static void Publish(MessageType type, string message, Exception exception = null, bool showMessage = true)
        {
            Log(type, exception == null ? message : $"{message}: {exception}");

            if (showMessage)
            {
                Show(type, message);
            }
        }

        /// <summary>
        /// Logs the messages and shows them one per line.
        /// </summary>
        public static void Publish(MessageType type, string[] messages)
        {
            Log(type, string.Join(" ", messages));
            Show(type, string.Join(Environment.NewLine, messages.Select(CustomMessageBox.Localize)));
        }

        /// <summary>
        /// Writes the message to the log only.
        /// </summary>
        public static void Log(MessageType type, string message)
        {
            Logger.Write(type == MessageType.Info ? Level.Info : Level.Error, message);
        }

        private static void Show(MessageType type, string message)
        {
            // Messages come from any thread; the box belongs to the UI thread.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                if (type == MessageType.Info)
                    CustomMessageBox.ShowOK(message, "info", "ok", MessageBoxImage.Information);
                else
                    CustomMessageBox.ShowOK(message, "error", "ok", MessageBoxImage.Error);
            });
        }
    }
}
