namespace Welnodex.V16.Core.Interfaces.Common
{
  /// <summary>
  /// Represents a logger
  /// </summary>
  public interface ILogger
  {
    /// <summary>
    /// Writes a message with a specific level to log file
    /// </summary>
    /// <param name="level"></param>
    /// <param name="message"></param>
    void Write(Level level, string message);

    /// <summary>
    /// Writes a message with a specific level to log file including a source line number, the method name and the source file path of caller
    /// </summary>
    /// <param name="logLevel"></param>
    /// <param name="message"></param>
    /// <param name="sourceFilePath"></param>
    /// <param name="memberName"></param>
    /// <param name="sourceLineNumber"></param>
    void WriteWithDetails(Level logLevel, string message, string sourceFilePath = "", string memberName = "", int sourceLineNumber = -1);

    /// <summary>
    /// Gets or sets the log level
    /// </summary>
    Level MinimumLevel { get; set; }
  }
}
