/*
 * Declares file loading: Initialize takes an OEM version, a file system and a privacy-policy flag,
 * and LoadFile returns a path's contents as a string.
 */
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Enums;
using System;

namespace Welnodex.V16.Core.Interfaces.Services
{
    public interface IFileService
    {    
        void Initialize(OEMVersion version, IFileSystem fileSystem, bool privatePolicyRequiredInOem);
        String LoadFile(string path);
    }
}
