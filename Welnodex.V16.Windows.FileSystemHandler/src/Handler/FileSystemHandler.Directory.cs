using Welnodex.V16.Windows.MessageService.Messaging;
using System;
using System.IO;

namespace Welnodex.V16.Windows.FileSystemHandler.Handler
{
    public partial class FileSystemHandler
    {
        /// <summary>
        /// Creates a folder with all missing parent folders. An error is published, not thrown.
        /// </summary>
        /// <param name="path">Path of the folder</param>
        private void CreateDirectory(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
            }
            catch (Exception ex)
            {
                Messenger.Publish(MessageType.Error, ex.Message, ex, true);
            }
        }
    }
}
