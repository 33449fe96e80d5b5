// Stand-in for the PCLStorage library (portable file system access): the members the program
// calls, handed on to System.IO.
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PCLStorage
{
    public enum FileAccess
    {
        Read,
        ReadAndWrite
    }

    public enum CreationCollisionOption
    {
        GenerateUniqueName,
        ReplaceExisting,
        FailIfExists,
        OpenIfExists
    }

    public interface IFile
    {
        string Name { get; }
        string Path { get; }
        Task<Stream> OpenAsync(FileAccess fileAccess, CancellationToken cancellationToken = default);
        Task DeleteAsync(CancellationToken cancellationToken = default);
    }

    public interface IFolder
    {
        string Name { get; }
        string Path { get; }
        Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option, CancellationToken cancellationToken = default);
    }

    public interface IFileSystem
    {
        Task<IFile> GetFileFromPathAsync(string path, CancellationToken cancellationToken = default);
        Task<IFolder> GetFolderFromPathAsync(string path, CancellationToken cancellationToken = default);
    }

    public static class FileSystem
    {
        public static IFileSystem Current { get; } = new FileSystemFileSystem();
    }

    /// <summary>
    /// File system over System.IO.
    /// </summary>
    public class FileSystemFileSystem : IFileSystem
    {
        /// <summary>
        /// Returns null when the file does not exist.
        /// </summary>
        public Task<IFile> GetFileFromPathAsync(string path, CancellationToken cancellationToken = default)
        {
            // The cancellation token is ignored and the check runs on the calling thread, giving
            // an already completed task; PCLStorage moves such work off the main thread first and
            // honours cancellation.
            return Task.FromResult<IFile>(File.Exists(path) ? new FileSystemFile(path) : null);
        }

        /// <summary>
        /// Returns null when the folder does not exist.
        /// </summary>
        public Task<IFolder> GetFolderFromPathAsync(string path, CancellationToken cancellationToken = default)
        {
            return Task.FromResult<IFolder>(Directory.Exists(path) ? new FileSystemFolder(path) : null);
        }
    }

    public class FileSystemFile : IFile
    {
        public FileSystemFile(string path)
        {
            Path = path;
        }

        public string Name => System.IO.Path.GetFileName(Path);
        public string Path { get; }

        public Task<Stream> OpenAsync(FileAccess fileAccess, CancellationToken cancellationToken = default)
        {
            Stream stream = fileAccess == FileAccess.Read
                ? File.OpenRead(Path)
                : File.Open(Path, FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite);
            return Task.FromResult(stream);
        }

        public Task DeleteAsync(CancellationToken cancellationToken = default)
        {
            File.Delete(Path);
            return Task.CompletedTask;
        }
    }

    public class FileSystemFolder : IFolder
    {
        public FileSystemFolder(string path)
        {
            Path = path;
        }

        public string Name => System.IO.Path.GetFileName(Path);
        public string Path { get; }

        /// <summary>
        /// Creates the file (and any sub folders the name holds) below this folder.
        /// </summary>
        public Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option, CancellationToken cancellationToken = default)
        {
            string path = System.IO.Path.Combine(Path, desiredName);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));

            if (File.Exists(path))
            {
                switch (option)
                {
                    case CreationCollisionOption.FailIfExists:
                        throw new IOException("File already exists: " + path);
                    case CreationCollisionOption.OpenIfExists:
                        return Task.FromResult<IFile>(new FileSystemFile(path));
                    case CreationCollisionOption.GenerateUniqueName:
                        string name = System.IO.Path.GetFileNameWithoutExtension(path);
                        string extension = System.IO.Path.GetExtension(path);
                        int number = 2;
                        while (File.Exists(path))
                        {
                            path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), $"{name} ({number++}){extension}");
                        }
                        break;
                }
            }

            File.WriteAllBytes(path, new byte[0]);
            return Task.FromResult<IFile>(new FileSystemFile(path));
        }
    }
}
