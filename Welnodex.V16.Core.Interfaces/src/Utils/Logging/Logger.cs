namespace Welnodex.V16.Core.Interfaces.Utils.Logging
{
    using Welnodex.V16.Core.Interfaces.Common;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Static access to the application's logger. Until InitLogger is called, messages are
    /// dropped.
    /// </summary>
    public static class Logger
    {
        private static ILogger _logger;

        /// <summary>
        /// Sets the logger all messages are written through
        /// </summary>
        public static void InitLogger(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Sets the minimum level of messages that are written
        /// </summary>
        public static void SetLogLevel(Level level)
        {
            if (_logger != null)
            {
                _logger.MinimumLevel = level;
            }
        }

        /// <summary>
        /// Writes a message with a specific level
        /// </summary>
        public static void Write(Level level, string message)
        {
            _logger?.Write(level, message);
        }

        /// <summary>
        /// Writes a message with a specific level including source file, member and line of the
        /// caller
        /// </summary>
        public static void WriteWithDetails(Level level, string message,
            [CallerFilePath] string sourceFilePath = "",
            [CallerMemberName] string memberName = "",
            [CallerLineNumber] int sourceLineNumber = -1)
        {
            _logger?.WriteWithDetails(level, message, sourceFilePath, memberName, sourceLineNumber);
        }
    }
}
