namespace Welnodex.V16.Core.Interfaces.Common
{
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// Represents the file system of the platform: folders and files of the application
  /// </summary>
  public interface IFileSystem
  {
    /// <summary>
    /// Folder of the timer files
    /// </summary>
    string TimerFolderPath { get; }

    /// <summary>
    /// Folder of the LAN gateway files
    /// </summary>
    string LanGatewayFolderPath { get; }

    /// <summary>
    /// Folder of the group files
    /// </summary>
    string GroupsFolderPath { get; }

    /// <summary>
    /// Path of the settings file
    /// </summary>
    string SettingsFilePath { get; }

    /// <summary>
    /// Path of the German privacy policy
    /// </summary>
    string PrivacyPolicyPathDE { get; }

    /// <summary>
    /// Path of the English privacy policy
    /// </summary>
    string PrivacyPolicyPathEN { get; }

    /// <summary>
    /// Path of the timer templates file
    /// </summary>
    string TemplateTimerPath { get; }

    /// <summary>
    /// Path of the cloud settings file
    /// </summary>
    string AwsSettingsPath { get; }

    /// <summary>
    /// Folder of the files shipped with the application
    /// </summary>
    string ApplicationFilesPath { get; }

    /// <summary>
    /// Folder of the holiday files
    /// </summary>
    string HolidayFileDirectory { get; }

    /// <summary>
    /// Folder of firmware files
    /// </summary>
    string FirmwareFilePath { get; }

    /// <summary>
    /// Folder of firmware files downloaded from the server
    /// </summary>
    string FirmwareFromWebFilePath { get; }

    /// <summary>
    /// Path of the time zones file
    /// </summary>
    string TimeZonesFilePath { get; }

    /// <summary>
    /// Folder of the log files
    /// </summary>
    string LoggingFilePath { get; }

    /// <summary>
    /// Raised when a file changed
    /// </summary>
    event EventHandler<FileChangedEventArgs> FileChanged;

    /// <summary>
    /// Saves text to a file
    /// </summary>
    bool SaveFile(string path, string content);

    /// <summary>
    /// Loads the text of a file
    /// </summary>
    string LoadFile(string path);

    /// <summary>
    /// Deletes a file
    /// </summary>
    bool DeleteFile(string path);

    /// <summary>
    /// True, if the file exists
    /// </summary>
    bool FileExists(string path);

    /// <summary>
    /// Gets the paths of all timer files
    /// </summary>
    List<string> GetPathsOfTimerFiles();

    /// <summary>
    /// Gets the paths of all LAN gateway files
    /// </summary>
    List<string> GetPathsOfLanGatewayFiles();

    /// <summary>
    /// Gets the paths of all group files
    /// </summary>
    List<string> GetPathsOfGroupFiles();

    /// <summary>
    /// Copies a file shipped with the application to the user's folder
    /// </summary>
    bool CopyAppFileToUserPath(string fileName);
  }
}
