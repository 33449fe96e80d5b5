namespace Welnodex.V16.Core.Interfaces.Common
{
  using System;

  /// <summary>
  /// Event arguments of a changed file
  /// </summary>
  public class FileChangedEventArgs : EventArgs
  {
    /// <summary>
    /// Path of the changed file
    /// </summary>
    public string Path { get; }

    /// <summary>
    /// Creates the event arguments
    /// </summary>
    /// <param name="path"></param>
    public FileChangedEventArgs(string path)
    {
      Path = path;
    }
  }
}
