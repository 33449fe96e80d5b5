namespace Welnodex.V16.Core.Interfaces.Common
{
  /// <summary>
  /// Represents the file dialogs of the platform
  /// </summary>
  public interface IFileSystemService
  {
    /// <summary>
    /// Lets the user choose a file to open; returns its path, or null if cancelled
    /// </summary>
    /// <param name="filterExtension1">First file extension offered, without dot</param>
    /// <param name="filterExtension2">Second file extension offered, without dot</param>
    string OpenFileDialog(string filterExtension1 = "", string filterExtension2 = "");

    /// <summary>
    /// Lets the user choose a file to save to; returns its path, or null if cancelled
    /// </summary>
    string SaveFileDialog(string defaultName, string fileExtension);
  }
}
