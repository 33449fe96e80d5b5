using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PCLStorage;
using Welnodex.V16.Core.Base.Connection.Timer.Helper;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Utils.Logging;

namespace Welnodex.V16.Core.Base.Connection.Timer.Lan.FirmwareUpdate
{
    /// <summary>
    /// Unpacks a LAN gateway update package (a zip holding the gateway firmware as an Intel HEX
    /// file and the DFU zip of the gateway's Bluetooth module) and builds the bootloader commands.
    /// A command is framed as SOH, the escaped bytes of command, data and CRC-16 (ChecksumCreator),
    /// then EOT; SOH, EOT and DLE inside the frame are preceded by DLE.
    /// </summary>
    public class LanDFUPackageHandler
    {
        #region Constants

        private const byte SOH = 0x01;
        private const byte EOT = 0x04;
        private const byte DLE = 0x10;

        private const byte READ_BOOT_INFO = 0x01;
        private const byte ERASE_FLASH = 0x02;
        private const byte PROGRAM_FLASH = 0x03;
        private const byte JUMP_TO_APPLICATION = 0x05;

        #endregion

        #region Fields

        private Dictionary<string, string> _unzippedFiles = new Dictionary<string, string>();

        #endregion

        #region Properties

        /// <summary>
        /// The HEX records of the gateway firmware, each as its bytes.
        /// </summary>
        public List<byte[]> Data { get; private set; } = new List<byte[]>();

        /// <summary>
        /// Sum of the byte lengths of all records.
        /// </summary>
        public int DataSize { get; private set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Unpacks the package beside itself and reads the HEX records. Returns the path of the
        /// Bluetooth DFU zip it holds, or an empty string when the package is not usable.
        /// </summary>
        public async Task<string> AnalyseFile(string filePath)
        {
            try
            {
                Data = new List<byte[]>();
                DataSize = 0;
                var zipFile = await FileSystem.Current.GetFileFromPathAsync(filePath);
                if (zipFile == null)
                {
                    return string.Empty;
                }

                _unzippedFiles = (Dictionary<string, string>)await PackageZipFile.UnzipFile(zipFile);
                var hexFile = _unzippedFiles.Values.FirstOrDefault(x => x.EndsWith(".hex", StringComparison.OrdinalIgnoreCase));
                var bleFile = _unzippedFiles.Values.FirstOrDefault(x => x.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
                if (hexFile == null || bleFile == null)
                {
                    return string.Empty;
                }

                foreach (var line in File.ReadAllLines(hexFile).Where(x => x.StartsWith(":")))
                {
                    var record = Convert.FromHexString(line.Trim().Substring(1));
                    // The record's bytes, its checksum included, add up to zero.
                    if (record.Aggregate(0, (sum, b) => sum + b) % 256 != 0)
                    {
                        Logger.Write(Level.Error, $"{nameof(LanDFUPackageHandler)}->{nameof(AnalyseFile)}: checksum error in {line}");
                        return string.Empty;
                    }
                    Data.Add(record);
                    DataSize += record.Length;
                }

                return Data.Count > 0 ? bleFile : string.Empty;
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(LanDFUPackageHandler)}->{nameof(AnalyseFile)}: {ex}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Deletes the files unpacked from the package; the package stays.
        /// </summary>
        public void DeleteFile()
        {
            foreach (var file in _unzippedFiles.Values)
            {
                PackageZipFile.DeleteFile(file);
            }
            _unzippedFiles.Clear();
        }

        public byte[] BootloaderVersionCommand()
        {
            return Frame(READ_BOOT_INFO);
        }

        public byte[] EraseFlashCommand()
        {
            return Frame(ERASE_FLASH);
        }

        public byte[] ProgramFlashCommand(byte[] record)
        {
            return Frame(PROGRAM_FLASH, record);
        }

        public byte[] JumpToApplicationCommand()
        {
            return Frame(JUMP_TO_APPLICATION);
        }

        #endregion

        #region Private Methods

        private static byte[] Frame(byte command, byte[] data = null)
        {
            var content = new List<byte> { command };
            content.AddRange(data ?? new byte[0]);
            content.AddRange(ChecksumCreator.ComputeCrc16Checksum(content.ToArray()));

            var frame = new List<byte> { SOH };
            foreach (var b in content)
            {
                if (b == SOH || b == EOT || b == DLE)
                {
                    frame.Add(DLE);
                }
                frame.Add(b);
            }
            frame.Add(EOT);
            return frame.ToArray();
        }

        #endregion
    }
}
