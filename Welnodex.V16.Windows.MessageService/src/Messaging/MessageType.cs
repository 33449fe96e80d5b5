namespace Welnodex.V16.Windows.MessageService.Messaging
{
    /// <summary>
    /// Kind of a message published through the Messenger.
    /// </summary>
    public enum MessageType
    {
        Info,
        Error,
        Exception
    }
}
