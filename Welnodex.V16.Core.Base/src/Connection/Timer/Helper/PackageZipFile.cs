/*
 * Extracts a .zip archive into the folder that holds it, and writes or deletes single files,
 * through the PCLStorage file system. The public entry, UnzipFile(IFile), opens the archive and
 * reads each entry fully into memory. It passes the bytes to the private UnzipFile overload, which
 * checks with IsInsideFolder that the entry name resolves under the target folder before it
 * creates or replaces the file. The result maps each entry's full name in the archive to the path
 * of the file written. Failures during extraction and in WriteFile are logged, and the caller gets
 * a partial result or false instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using PCLStorage;

namespace Welnodex.V16.Core.Base.Connection.Timer.Helper
{
    public static class PackageZipFile
    {
        /// <summary>
        /// Returns the Dictionary&lt;string, string&gt; built below, typed as object, so callers
        /// must cast it; the archive is extracted next to itself, in the folder that contains it.
        /// </summary>
        internal static async Task<object> UnzipFile(IFile zipFile)
        {
            Logger.Write(Interfaces.Common.Level.Dev, "Get folder path");
            var unzipFolder = await FileSystem.Current.GetFolderFromPathAsync(Path.GetDirectoryName(zipFile.Path));
            Logger.Write(Interfaces.Common.Level.Dev, "Path: " + unzipFolder.Path);

            // EndsWith(string) here is culture-sensitive and case-sensitive, so only names ending
            // in lower-case ".zip" pass; "a.ZIP" is rejected.
            if (zipFile == null || !zipFile.Path.EndsWith(".zip"))
            {
                throw new ArgumentException();
            }

            var zippedFiles = new Dictionary<string, string>();

            using (var stream = await zipFile.OpenAsync(PCLStorage.FileAccess.Read))
            {
                try
                {
                    Logger.Write(Interfaces.Common.Level.Dev, "Opened zip file");
                    using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                    {
                        Logger.Write(Interfaces.Common.Level.Dev, "ZipAchive created");
                        foreach (var zipEntry in archive.Entries)
                        {
                            Logger.Write(Interfaces.Common.Level.Dev, "Zip entry: " + zipEntry.Name);

                            // Each entry is read completely into memory before anything is
                            // written, so memory use follows the largest entry's uncompressed
                            // size.
                            using (var writer = new BinaryReader(zipEntry.Open()))
                            {
                                Logger.Write(Interfaces.Common.Level.Dev, "Read file in zip folder");

                                // The checked cast throws OverflowException for an entry larger
                                // than int.MaxValue bytes; like any failure in this loop, it lands
                                // in the catch below and ends extraction.
                                var length = checked((int) zipEntry.Length);
                                var contents = writer.ReadBytes(length);
                                Logger.Write(Interfaces.Common.Level.Dev, "Read bytes");

                                var filePath = await UnzipFile(zipEntry, contents, unzipFolder);
                                // Add throws if two entries share a FullName, which also ends
                                // extraction.
                                zippedFiles.Add(zipEntry.FullName, filePath);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged, not rethrown, and the caller gets the entries
                    // written before the failure; this includes an entry that fails the folder
                    // check.
                    Logger.Write(Interfaces.Common.Level.Error, ex.Message);
                }
            }

            return zippedFiles;
        }

        private static async Task<string> UnzipFile(ZipArchiveEntry zipEntries, byte[] contents, IFolder target)
        {
            Logger.Write(Interfaces.Common.Level.Dev, "Create file to write bytes");
            // Rejects entries that would land outside the folder: with target "/data/pkg" and
            // entry "../x.bin", the entry resolves to "/data/x.bin", which does not start with
            // "/data/pkg/", so the method throws before any file is created.
            if (!IsInsideFolder(target.Path, zipEntries.FullName))
            {
                throw new InvalidDataException("Zip entry lies outside the target folder: " + zipEntries.FullName);
            }

            var unZippedFile = await
                target.CreateFileAsync(zipEntries.FullName,
                    CreationCollisionOption.ReplaceExisting);
            Logger.Write(Interfaces.Common.Level.Dev, "Open file to write bytes");
            using (var unZippedFileStream =
                await unZippedFile.OpenAsync(PCLStorage.FileAccess.ReadAndWrite))
            {
                unZippedFileStream.Write(contents, 0, contents.Length);
            }

            Logger.Write(Interfaces.Common.Level.Dev, "Bytes written");
            return unZippedFile.Path;
        }

        private static bool IsInsideFolder(string folderPath, string entryName)
        {
            if (string.IsNullOrEmpty(entryName) || Path.IsPathRooted(entryName)) return false;
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(folderPath) ? "." : folderPath);
            // The trailing separator makes the prefix test match whole folder names; without it,
            // "/data/pkg2/a" would pass as being inside "/data/pkg".
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            var fullPath = Path.GetFullPath(Path.Combine(basePath, entryName));
            return fullPath.StartsWith(basePath, StringComparison.Ordinal);
        }

        internal static async void DeleteFile(string path)
        {
            // A null or empty path is ignored; only a failure of DeleteAsync itself is caught and
            // logged at Dev level.
            if (string.IsNullOrEmpty(path)) return;
            var file = await FileSystem.Current.GetFileFromPathAsync(path);
            if (file == null) return;
            try
            {
                await file.DeleteAsync();
            }
            catch (Exception ex)
            {
                Logger.Write(Interfaces.Common.Level.Dev,
                    $"{nameof(PackageZipFile)}->{nameof(DeleteFile)}: {ex}");
            }
        }

        public static async Task<bool> WriteFile(byte[] data, string filePath)
        {
            var retValue = false;
            // Stays false unless the bytes are written; any exception while locating the folder,
            // creating the file or writing to it is logged and yields false.
            try
            {
                var folder = await FileSystem.Current.GetFolderFromPathAsync(Path.GetDirectoryName(filePath));
                Logger.Write(Interfaces.Common.Level.Dev,
                    $"{nameof(PackageZipFile)}->{nameof(WriteFile)}: Create file {filePath} to write bytes");

                var unZippedFile = await folder.CreateFileAsync(filePath, CreationCollisionOption.ReplaceExisting);
                Logger.Write(Interfaces.Common.Level.Dev,
                    $"{nameof(PackageZipFile)}->{nameof(WriteFile)}: Open file {filePath} to write bytes");
                using (var unZippedFileStream =
                    await unZippedFile.OpenAsync(PCLStorage.FileAccess.ReadAndWrite))
                {
                    unZippedFileStream.Write(data, 0, data.Length);
                }

                retValue = true;
            }
            catch (Exception ex)
            {
                Logger.Write(Interfaces.Common.Level.Error, ex.Message);
            }

            return retValue;
        }
    }
}
