using Welnodex.V16.Core.Base;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Services;
using System;

namespace Welnodex.V16.Core.Services
{
    /// <summary>
    /// Gives the application context its file system and reads files through it.
    /// </summary>
    public class FileService : IFileService
    {
        #region Member fields
        private IFileSystem _fileSystem;
        #endregion

        #region Methods
        /// <summary>
        /// Initializes the application context (firmware infos, settings, OEM texts) with the file
        /// system of the platform; the only place that does so.
        /// </summary>
        public void Initialize(OEMVersion version, IFileSystem fileSystem, bool privatePolicyRequiredInOem)
        {
            _fileSystem = fileSystem;
            ApplicationContext.Instance.Initialize(version, fileSystem);
        }

        /// <summary>
        /// Reads a file through the file system; null if the file cannot be read or Initialize has
        /// not run.
        /// </summary>
        public String LoadFile(string path)
        {
            return _fileSystem?.LoadFile(path);
        }
        #endregion
    }
}
