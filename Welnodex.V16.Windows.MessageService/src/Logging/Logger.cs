using System;
using System.IO;
using Prism.Events;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Windows.PresentationUtility.Events;

namespace Welnodex.V16.Windows.MessageService.Logging
{
    /// <summary>
    /// Writes the log to one file a day in the user's log folder (%AppData%\Welnodex\V16\Log, the
    /// folder FileSystemHandler.LoggingFilePath names) and publishes each line as LoggingEvent for
    /// the logging window.
    /// </summary>
    public class Logger : ILogger
    {
        #region Private Fields

        private static readonly object _lock = new object();
        private readonly IEventAggregator _eventAggregator;
        private readonly string _logFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Welnodex", "V16", "Log");

        #endregion

        #region Public Properties

        /// <summary>
        /// Messages below this level are not written.
        /// </summary>
        public Level MinimumLevel { get; set; }

        #endregion

        #region Constructor

        public Logger(Level minimumLevel, IEventAggregator eventAggregator)
        {
            MinimumLevel = minimumLevel;
            _eventAggregator = eventAggregator;
        }

        #endregion

        #region Public Methods

        public void Write(Level level, string message)
        {
            if (level < MinimumLevel)
                return;

            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
            lock (_lock)
            {
                Directory.CreateDirectory(_logFolder);
                File.AppendAllText(Path.Combine(_logFolder, $"Log_{DateTime.Now:yyyyMMdd}.txt"), line + Environment.NewLine);
            }

            _eventAggregator.GetEvent<LoggingEvent>().Publish(line);
        }

        public void WriteWithDetails(Level logLevel, string message, string sourceFilePath = "", string memberName = "", int sourceLineNumber = -1)
        {
            Write(logLevel, $"{Path.GetFileName(sourceFilePath)}->{memberName}({sourceLineNumber}): {message}");
        }

        #endregion
    }
}
