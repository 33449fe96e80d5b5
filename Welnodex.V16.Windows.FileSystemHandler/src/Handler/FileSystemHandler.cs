using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Windows.MessageService.Messaging;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using System;
using System.Collections.Generic;
using System.IO;

namespace Welnodex.V16.Windows.FileSystemHandler.Handler
{
    public partial class FileSystemHandler : IFileSystem
    {
        public string TimerFolderPath
        {
            get
            {
                // Reading this property creates the folder when it is missing, so callers can rely
                // on it existing.
                string path = Path.Combine(_userFilesPath, "Timer");
                if (!Directory.Exists(path))
                {
                    CreateDirectory(path);
                }
                return path;
            }
        }

        public string LanGatewayFolderPath
        {
            get
            {
                // The defaults are copied only when the user folder is missing entirely. Files
                // deleted later from an existing folder are not restored. If the shared source is
                // missing, the error is published and the path is returned anyway.
                string path = Path.Combine(_userFilesPath, "LanGateways");
                if (!Directory.Exists(path))
                {
                    //If no lanGateway file exists copy the default files
                    DirectoryCopy(Path.Combine(_applicationFilesPath, "lanGateways"), path);
                }
                return path;
            }
        }
        public string GroupsFolderPath
        {
            get
            {
                string path = Path.Combine(_userFilesPath, "Groups");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return path;
            }
        }

        public string SettingsFilePath
        {
            get
            {
                string path = Path.Combine(_userFilesPath, "Settings.csv");
                // The returned path is the same whether or not the copy succeeded. A failed copy
                // has only been published as an error.
                if (!File.Exists(path))
                {
                    CopyAppFileToUserPath("Settings.csv");
                }
                return path;
            }
        }

        public string PrivacyPolicyPathDE
        {
            get { return Path.Combine(_applicationFilesPath, "PrivacyPolicy_de.html"); }
        }
        public string PrivacyPolicyPathEN
        {
            get { return Path.Combine(_applicationFilesPath, "PrivacyPolicy_en.html"); }
        }
        public string TemplateTimerPath
        {
            get { return Path.Combine(_applicationFilesPath, "TimerTypes.csv"); }
        }

        public string AwsSettingsPath
        {
            get { return Path.Combine(_applicationFilesPath, "AwsSettings.json"); }
        }

        public string ApplicationFilesPath
        {
            get { return _applicationFilesPath; }
        }

        /// <summary>
        /// Shared read-only defaults live under the all-users data folder.
        /// </summary>
        private readonly string _applicationFilesPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Welnodex",
            "V16");

        /// <summary>
        /// Per-user working copies live under the roaming user profile.
        /// </summary>
        private readonly string _userFilesPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Welnodex",
            "V16");

        public bool SaveFile(string path, string content)
        {
            try
            {
                // The file is overwritten. Any error, including a bad path, is published and
                // turned into false.
                StreamWriter stream = new StreamWriter(path);
                stream.Write(content);
                stream.Close();
                return true;
            }
            catch (Exception ex)
            {
                Messenger.Publish(MessageType.Error, ex.Message, ex, true);
                return false;
            }
        }

        /// <summary>
        /// Loads the content of a file
        /// </summary>
        /// <param name="path">Filepath with filename and ending</param>
        /// <returns>Content of the file</returns>
        public string LoadFile(string path)
        {
            string fileContent;
            try
            {
                // Returns null instead of throwing, so callers must check for null.
                StreamReader stream = File.OpenText(path);
                fileContent = stream.ReadToEnd();
                stream.Close();
            }
            catch (Exception ex)
            {
                Messenger.Publish(MessageType.Error, ex.Message, ex, true);
                return null;
            }
            return fileContent;
        }

        /// <summary>
        /// Deletes a file
        /// </summary>
        /// <param name="path">Filepath with filename and ending</param>
        /// <returns>success</returns>
        public bool DeleteFile(string path)
        {
            bool success = false;
            try
            {
                // File.Delete does not throw for a file that does not exist, so that case reports
                // true. Other errors are swallowed and give false.
                System.IO.File.Delete(path);
                success = true;
            }
            catch
            {
            }
            return success;
        }

        /// <summary>
        /// Gets an array of paths to all timer files of a controller
        /// </summary>
        /// <returns>List of path strings. If not found, an empty list is returned.</returns>
        public List<string> GetPathsOfTimerFiles()
        {
             // Unlike the gateway and group lists, nothing is copied from the shared folder. A new
             // folder yields an empty list.
             string userFilesPath = Path.Combine(_userFilesPath, "Timer");

            //If the current user path do not exists, create path.
            if (!Directory.Exists(userFilesPath))
            {
                Directory.CreateDirectory(userFilesPath);
            }

             // The pattern "*.*" returns every file, whatever its extension, and does not search
             // subfolders.
             return new List<string>(Directory.GetFiles(userFilesPath, "*.*"));
        }

        /// <summary>
        /// Gets an array of paths to all Lan Gateway files
        /// </summary>
        /// <returns>List of path strings. If not found, an empty list is returned.</returns>
        public List<string> GetPathsOfLanGatewayFiles()
        {
            string applicationFilePath = Path.Combine(_applicationFilesPath, "lanGateways");
            string userFilePath = Path.Combine(_userFilesPath, "LanGateways");

            //If the current user path do not exists, copy files from app path to user path and create user path.
            if (!Directory.Exists(userFilePath))
            {
                // If the source folder is missing, DirectoryCopy only publishes an error and the
                // user folder is not created. In that case the GetFiles call below throws.
                DirectoryCopy(applicationFilePath, userFilePath);
            }

            return new List<string>(Directory.GetFiles(userFilePath, "*.*"));
        }

        /// <summary>
        /// Gets an array of paths to all groups
        /// </summary>
        /// <returns>List of path strings. If not found, an empty list is returned.</returns>
        public List<string> GetPathsOfGroupFiles()
        {
            string applicationFilePath = Path.Combine(_applicationFilesPath, "Groups");
            string userFilePath = Path.Combine(_userFilesPath, "Groups");

            //If the current user path do not exists, copy files from app path to user path and create user path.
            if (!Directory.Exists(userFilePath))
            {
                DirectoryCopy(applicationFilePath, userFilePath);
            }

            return new List<string>(Directory.GetFiles(userFilePath, "*.*"));
        }

        /// <summary>
        /// Copies a file from application path to user path
        /// </summary>
        /// <returns>Success</returns>
        public bool CopyAppFileToUserPath(string fileName)
        {
            bool success = true;
            string appDataFile = Path.Combine(_applicationFilesPath, fileName);
            string userDataFile = Path.Combine(_userFilesPath, fileName);
            try
            {
                if (!System.IO.Directory.Exists(_applicationFilesPath))
                {
                    // The messages are localized and published through the catch block, and the
                    // method then returns false.
                    throw new System.IO.DirectoryNotFoundException(ResourceManagerService.GetLocalizedString("dirNotFound"));
                }
                if (!System.IO.File.Exists(appDataFile))
                {
                    throw new System.IO.FileNotFoundException(ResourceManagerService.GetLocalizedString("fileNotFound"));
                }
                if (!System.IO.Directory.Exists(_userFilesPath))
                {
                    System.IO.Directory.CreateDirectory(_userFilesPath);
                }
                // An existing user copy is never overwritten, so user edits survive.
                if (!System.IO.File.Exists(userDataFile))
                {
                    System.IO.File.Copy(appDataFile, userDataFile);
                }
            }
            catch (Exception ex)
            {
                Messenger.Publish(MessageType.Error, ex.Message, ex, true);
                success = false;
            }

            return success;
        }

        // Based on MSFT: https://docs.microsoft.com/en-us/dotnet/standard/io/how-to-copy-directories
        private void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs = false)
        {
            var dir = new DirectoryInfo(sourceDirName);

            try
            {
                if (!dir.Exists)
                {
                    throw new DirectoryNotFoundException(ResourceManagerService.GetLocalizedString("dirNotFound") + " " + sourceDirName);
                }

                // The subfolders are read before the destination is created. This means a
                // destination placed inside the source is not copied into itself.
                DirectoryInfo[] dirs = dir.GetDirectories();

                // If the users app directory does not exist, create the directory.
                if (!Directory.Exists(destDirName))
                {
                    Directory.CreateDirectory(destDirName);
                }

                // Get the files in the directory and copy them to the new location.
                FileInfo[] files = dir.GetFiles();
                foreach (FileInfo file in files)
                {
                    string temppath = Path.Combine(destDirName, file.Name);
                    // Overwrite is false, so an existing target file throws. That ends the copy of
                    // all remaining files.
                    file.CopyTo(temppath, false);
                }

                if (copySubDirs)
                {
                    //If copySubdirs flag set copy subdirectories to the new location. Not used yet.
                    foreach (DirectoryInfo subdir in dirs)
                    {
                        var temppath = Path.Combine(destDirName, subdir.Name);
                        DirectoryCopy(subdir.FullName, temppath, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Messenger.Publish(MessageType.Error, ex.Message, ex, true);
            }
        }

        /// <summary>
        /// Holiday files are read from the shared folder, not from the user folder.
        /// </summary>
        public string HolidayFileDirectory
        {
            get { return ApplicationFilesPath; }
        }

        /// <summary>
        /// Both firmware properties point to the same per-user folder.
        /// </summary>
        public string FirmwareFilePath
        {
            get { return FirmwareFromWebFilePath; }
        }

        public string FirmwareFromWebFilePath
        {
            get
            {
                string path = Path.Combine(_userFilesPath, "Firmware");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return path;
            }
        }

        public event EventHandler<FileChangedEventArgs> FileChanged;

        public string TimeZonesFilePath => Path.Combine(_applicationFilesPath, "TimeZones.csv");

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public string LoggingFilePath
        {
            get
            {
                string logDir = Path.Combine(_userFilesPath, "Log");
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }
                return logDir;
            }
        }
    }
}
