/*
 * Prepares a Bluetooth firmware update. AnalyseFile unzips the package and reads manifest.json. It
 * records the unpacked path of each image and init file, their total image size and a bit mask of
 * the image types found. FirmwareSuccessful then clears types from that mask, GetPath resolves
 * entry names through the same unpacked-file map, and DeleteFiles removes those files, so
 * AnalyseFile must run first. The static builders turn the constants into control point commands.
 * GetOperationType turns the device's notifications back into names. PartialOfFirmwareImage
 * indexes the trunks that ArrayExtension.Slice cuts from an image read with ReadToBytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PCLStorage;
using Welnodex.V16.Core.Base.Connection.Timer.Helper;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Utils.Logging;

namespace Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE.FirmwareUpdate
{
    /// <summary>
    /// Unpacks a DFU package (a zip holding manifest.json with the init packets and images it
    /// names) and builds the control point commands of the DFU service.
    /// </summary>
    public class DFUPackageHandler
    {
        #region Constants

        /// <summary>
        /// This is looked up as a key of the unpacked-file map, whose keys are the entry names
        /// inside the zip.
        /// </summary>
        private const string MANIFEST_FILE = "manifest.json";

        // Control point operation codes
        private const byte START_DFU = 0x01;
        private const byte INITIALIZE_DFU_PARAMETERS = 0x02;
        private const byte RECEIVE_FIRMWARE_IMAGE = 0x03;
        private const byte VALIDATE_FIRMWARE = 0x04;
        private const byte ACTIVATE_AND_RESET = 0x05;
        private const byte PACKET_RECEIPT_NOTIFICATION_REQUEST = 0x08;
        /// <summary>
        /// Every answer to a command starts with RESPONSE_CODE, laid out as [0x10, echoed
        /// operation, status]. A progress notification starts with PACKET_RECEIPT_NOTIFICATION
        /// instead.
        /// </summary>
        private const byte RESPONSE_CODE = 0x10;
        private const byte PACKET_RECEIPT_NOTIFICATION = 0x11;

        // Init packet parameters
        private const byte INITIAL_PACKET_RECEIVE = 0x00;
        /// <summary>
        /// These go in the second byte of INITIALIZE_DFU_PARAMETERS: 0x00 opens the init packet and
        /// 0x01 marks it complete.
        /// </summary>
        private const byte INITIAL_PACKET_COMPLETE = 0x01;

        // Response status
        private const byte OPERATION_SUCCESSFUL = 0x01;

        #endregion

        #region Fields

        /// <summary>
        /// Maps each zip entry name to the path of its unpacked file. AnalyseFile fills it, GetPath
        /// reads it and DeleteFiles empties it. It starts empty, so DeleteFiles before any analysis
        /// deletes nothing.
        /// </summary>
        private Dictionary<string, string> _unzippedFiles = new Dictionary<string, string>();

        #endregion

        #region Properties

        /// <summary>
        /// Bit mask of the image types (FirmwareTypeEnum) the package still holds.
        /// </summary>
        public int FirmwareType { get; private set; }

        /// <summary>
        /// The softdevice_bootloader, softdevice and bootloader sections each overwrite
        /// SystemInitFile in that order, so when several are present the last one's .dat path
        /// remains.
        /// </summary>
        public string SystemInitFile { get; private set; }
        public string SoftdeviceBootloaderFile { get; private set; }
        public string SoftdeviceFile { get; private set; }
        public string BootloaderFile { get; private set; }
        public string ApplicationDatafile { get; private set; }
        public string ApplicationImageFile { get; private set; }
        public string EEPROMDataFile { get; private set; }
        public string EEPROMImageFile { get; private set; }

        /// <summary>
        /// These are set only from the softdevice_bootloader section's sd_size and bl_size.
        /// </summary>
        public int SoftDeviceSize { get; private set; }
        public int BootloaderSize { get; private set; }

        /// <summary>
        /// Sum of the byte lengths of all images in the package.
        /// </summary>
        public int TotalUpdateSize { get; private set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Unpacks the zip beside itself and reads its manifest. True when the package names at
        /// least one image.
        /// </summary>
        public async Task<bool> AnalyseFile(string filePath)
        {
            try
            {
                // The mask and size are reset first, so a repeated or failing analysis does not
                // report the values of an earlier package.
                FirmwareType = 0;
                TotalUpdateSize = 0;
                var zipFile = await FileSystem.Current.GetFileFromPathAsync(filePath);
                if (zipFile == null)
                {
                    return false;
                }

                // If the returned object is not a Dictionary the cast throws, and the catch below
                // returns false.
                _unzippedFiles = (Dictionary<string, string>)await PackageZipFile.UnzipFile(zipFile);
                if (!_unzippedFiles.TryGetValue(MANIFEST_FILE, out var manifestPath))
                {
                    return false;
                }

                // The manifest entries sit under a "manifest" property; JSON null or a missing
                // property yields null, which returns false.
                var manifest = JsonConvert.DeserializeObject<DFUServiceManifestRoot>(File.ReadAllText(manifestPath))?.manifest;
                if (manifest == null)
                {
                    return false;
                }

                // Each section present adds its own bit, so a package holding a softdevice and an
                // application ends with SoftDevice | Application in FirmwareType.
                if (manifest.softdevice_bootloader != null)
                {
                    FirmwareType |= (int)FirmwareTypeEnum.Softdevice_Bootloader;
                    // GetPath gives null for an entry name the zip does not hold, so a property
                    // can stay null even though its section exists.
                    SystemInitFile = GetPath(manifest.softdevice_bootloader.dat_file);
                    SoftdeviceBootloaderFile = GetPath(manifest.softdevice_bootloader.bin_file);
                    SoftDeviceSize = manifest.softdevice_bootloader.sd_size;
                    BootloaderSize = manifest.softdevice_bootloader.bl_size;
                }
                if (manifest.softdevice != null)
                {
                    FirmwareType |= (int)FirmwareTypeEnum.SoftDevice;
                    SystemInitFile = GetPath(manifest.softdevice.dat_file);
                    SoftdeviceFile = GetPath(manifest.softdevice.bin_file);
                }
                if (manifest.bootloader != null)
                {
                    FirmwareType |= (int)FirmwareTypeEnum.BootLoader;
                    SystemInitFile = GetPath(manifest.bootloader.dat_file);
                    BootloaderFile = GetPath(manifest.bootloader.bin_file);
                }
                if (manifest.application != null)
                {
                    FirmwareType |= (int)FirmwareTypeEnum.Application;
                    ApplicationDatafile = GetPath(manifest.application.dat_file);
                    ApplicationImageFile = GetPath(manifest.application.bin_file);
                }
                if (manifest.eepromImage != null)
                {
                    FirmwareType |= (int)FirmwareTypeEnum.EEPROMImage;
                    EEPROMDataFile = GetPath(manifest.eepromImage.dat_file);
                    EEPROMImageFile = GetPath(manifest.eepromImage.bin_file);
                }

                // Only the binary images are counted, not the .dat init files, and null paths are
                // skipped. For example, a 20 000-byte application plus a 4 000-byte bootloader
                // gives 24 000.
                TotalUpdateSize = new[] { SoftdeviceBootloaderFile, SoftdeviceFile, BootloaderFile, ApplicationImageFile, EEPROMImageFile }
                    .Where(x => x != null).Sum(x => (int)new FileInfo(x).Length);

                // A manifest with no known section returns false, although its files stay unpacked
                // until DeleteFiles runs.
                return FirmwareType != 0;
            }
            catch (Exception ex)
            {
                // Any exception, from I/O, the cast or the JSON, is logged in full and the method
                // reports failure.
                Logger.Write(Level.Error, $"{nameof(DFUPackageHandler)}->{nameof(AnalyseFile)}: {ex}");
                return false;
            }
        }

        public async Task<byte[]> ReadToBytes(string filePath)
        {
            return await File.ReadAllBytesAsync(filePath);
        }

        /// <summary>
        /// Marks the image type as sent, so FirmwareType holds only the types still to update.
        /// </summary>
        public void FirmwareSuccessful(FirmwareTypeEnum firmwareType)
        {
            // This clears only that type's bits. If the mask holds bits 1 and 4 and the type is 1,
            // then 4 remains; clearing a type that is not set changes nothing.
            FirmwareType &= ~(int)firmwareType;
        }

        /// <summary>
        /// Deletes the files unpacked from the package at updateFilePath; the package stays.
        /// </summary>
        public void DeleteFiles(string updateFilePath)
        {
            // Every file recorded by the last AnalyseFile is deleted, the manifest included.
            foreach (var file in _unzippedFiles.Values)
            {
                PackageZipFile.DeleteFile(file);
            }
            // The map is cleared so a second call finds nothing to delete.
            _unzippedFiles.Clear();
        }

        #endregion

        #region Commands

        public static byte[] StartBootloaderCommand(FirmwareTypeEnum firmwareType)
        {
            // The cast keeps only the low eight bits of the enum value.
            return new[] { START_DFU, (byte)firmwareType };
        }

        /// <summary>
        /// Four bytes little endian per size: soft device, bootloader, application, EEPROM.
        /// </summary>
        public static byte[] ImageSizeCommand(int[] sizeOfImage)
        {
            // BitConverter writes in the machine's byte order, four bytes per size, so four sizes
            // give 16 bytes. A size of 20000 (0x4E20) becomes 20 4E 00 00 on a little-endian
            // machine.
            return sizeOfImage.SelectMany(BitConverter.GetBytes).ToArray();
        }

        public static byte[] InitialPacketStartCommand()
        {
            return new[] { INITIALIZE_DFU_PARAMETERS, INITIAL_PACKET_RECEIVE };
        }

        public static byte[] InitialPacketCompleteCommand()
        {
            return new[] { INITIALIZE_DFU_PARAMETERS, INITIAL_PACKET_COMPLETE };
        }

        public static byte[] RequestPacketReceiptNotificationCommand(short numberOfPackets)
        {
            // The count goes out low byte first: 10 gives 08 0A 00, and 300 (0x012C) gives 08 2C
            // 01.
            return new[] { PACKET_RECEIPT_NOTIFICATION_REQUEST, (byte)numberOfPackets, (byte)(numberOfPackets >> 8) };
        }

        public static byte[] ReceiveFirmwareImageCommand()
        {
            return new[] { RECEIVE_FIRMWARE_IMAGE };
        }

        /// <summary>
        /// The receive command with the EEPROM image type appended.
        /// </summary>
        public static byte[] ReceiveEEPROMImageCommand()
        {
            return new[] { RECEIVE_FIRMWARE_IMAGE, (byte)FirmwareTypeEnum.EEPROMImage };
        }

        public static byte[] PartialOfFirmwareImage(byte[][] trunks, int sentTimes)
        {
            // Returns trunk number sentTimes, counting from 0; an index past the last trunk throws
            // IndexOutOfRangeException.
            return trunks[sentTimes];
        }

        public static byte[] ValidateFirmwareCommand()
        {
            return new[] { VALIDATE_FIRMWARE };
        }

        /// <summary>
        /// The validate command with the EEPROM image type appended.
        /// </summary>
        public static byte[] ValidateEEPROMCommand()
        {
            return new[] { VALIDATE_FIRMWARE, (byte)FirmwareTypeEnum.EEPROMImage };
        }

        public static byte[] ActiveAndResetCommand()
        {
            return new[] { ACTIVATE_AND_RESET };
        }

        /// <summary>
        /// Names a control point notification: [0] the operation that succeeded, "PacketReceiptNotification"
        /// with [1] the bytes received, or "Error" with [1] the reason.
        /// </summary>
        public static string[] GetOperationType(byte[] value)
        {
            if (value == null || value.Length == 0)
            {
                return new[] { "Error", "Empty response" };
            }

            // The received byte count is read as four bytes from offset 1 in the machine's byte
            // order. A shorter 0x11 notification fails this test and is reported below as an
            // unknown response.
            if (value[0] == PACKET_RECEIPT_NOTIFICATION && value.Length >= 5)
            {
                return new[] { "PacketReceiptNotification", BitConverter.ToInt32(value, 1).ToString() };
            }

            // BitConverter.ToString shows the bytes dash-separated, for example "11-02". A
            // response of 10-01-01 continues below as a successful START_DFU.
            if (value[0] != RESPONSE_CODE || value.Length < 3)
            {
                return new[] { "Error", "Unknown response " + BitConverter.ToString(value) };
            }

            if (value[2] != OPERATION_SUCCESSFUL)
            {
                // For example, 10-03-05 yields "Operation 3: CRC error".
                return new[] { "Error", GetErrorText(value[1], value[2]) };
            }

            // Only these four operations have names; a success echoing any other operation, such
            // as 5 or 8, comes back as an error. The returned strings are spelled exactly as
            // written here.
            switch (value[1])
            {
                case START_DFU:
                    return new[] { "StartDfuSucceded" };
                case INITIALIZE_DFU_PARAMETERS:
                    return new[] { "InitialzeDFUParameterSucceded" };
                case RECEIVE_FIRMWARE_IMAGE:
                    return new[] { "ReceiveFirmwareImageSucceded" };
                case VALIDATE_FIRMWARE:
                    return new[] { "ValidateFirmareSucceded" };
                default:
                    return new[] { "Error", "Unknown operation " + value[1] };
            }
        }

        #endregion

        #region Private Methods

        private string GetPath(string entryName)
        {
            // A null entry name, or one the zip does not contain, gives null.
            return entryName != null && _unzippedFiles.TryGetValue(entryName, out var path) ? path : null;
        }

        private static string GetErrorText(byte operation, byte status)
        {
            // Status bytes 2 to 5 have their own text; any other failing status, such as 6, gives
            // the generic "failed".
            switch (status)
            {
                case 2:
                    return $"Operation {operation}: invalid state";
                case 3:
                    return $"Operation {operation}: not supported";
                case 4:
                    return $"Operation {operation}: data size exceeds limit";
                case 5:
                    return $"Operation {operation}: CRC error";
                default:
                    return $"Operation {operation}: failed";
            }
        }

        #endregion
    }
}
